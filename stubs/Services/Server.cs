// Stand-in server for the remote services the parts call and that can't be had here. Each service
// answers from its section of the JSON data file given at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServices;

public static class Server
{
    public static WebApplication Build(string dataFile, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        MapTags(app, data["tags"]?.AsObject() ?? new JsonObject());
        return app;
    }

    /// <summary>
    /// The host's server: the allowed tag combinations and the available ones, each list with an
    /// ETag; a request that carries the current ETag gets "not modified".
    /// </summary>
    private static void MapTags(WebApplication app, JsonObject tags)
    {
        foreach (var list in new[] { "allowed", "available" })
        {
            app.MapGet("/api/tags/" + list, (HttpContext context) =>
            {
                var json = (tags[list] ?? new JsonArray()).ToJsonString();
                var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16] + "\"";
                context.Response.Headers.ETag = etag;
                return context.Request.Headers.IfNoneMatch.Contains(etag)
                    ? Results.StatusCode(StatusCodes.Status304NotModified)
                    : Results.Text(json, "application/json");
            });
        }
    }
}

// Stand-in server for the remote services the parts call and that can't be had here (the host's
// tag lists, Google Calendar v3, Microsoft Graph calendar view). Each service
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
        MapGoogleCalendar(app, data["google"]?.AsObject() ?? new JsonObject());
        MapGraphCalendar(app, data["graph"]?.AsObject() ?? new JsonObject());
        return app;
    }

    /// <summary>
    /// Microsoft Graph: the mailbox time zone and the calendar view between startDateTime and
    /// endDateTime, times given in the zone the Prefer header asks for (else UTC), each page of
    /// "pageSize" events, for the bearer token of the data file.
    /// </summary>
    private static void MapGraphCalendar(WebApplication app, JsonObject graph)
    {
        var pageSize = graph["pageSize"]?.GetValue<int>() ?? 100;
        app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext context) =>
            IsBearer(context, graph["token"]) ? Results.Json(new { value = graph["timeZone"]?.GetValue<string>() }) : Unauthorized());
        app.MapGet("/v1.0/me/calendarView", (HttpContext context, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
        {
            if (!IsBearer(context, graph["token"]))
                return Unauthorized();
            var prefer = System.Text.RegularExpressions.Regex.Match(context.Request.Headers["Prefer"].ToString(), "outlook.timezone=\"([^\"]+)\"");
            var zone = prefer.Success ? TimeZoneInfo.FindSystemTimeZoneById(prefer.Groups[1].Value) : TimeZoneInfo.Utc;
            var events = (graph["events"]?.AsArray() ?? new JsonArray()).Select(e =>
            {
                var item = e!.DeepClone().AsObject();
                var allDay = item["isAllDay"]?.GetValue<bool>() ?? false;
                foreach (var edge in new[] { "start", "end" })
                {
                    var time = DateTime.Parse(item[edge]!["dateTime"]!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);
                    var itsZone = TimeZoneInfo.FindSystemTimeZoneById(item[edge]!["timeZone"]!.GetValue<string>());
                    var inZone = allDay ? time : TimeZoneInfo.ConvertTime(time, itsZone, zone);
                    item[edge] = new JsonObject { ["dateTime"] = inZone.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = prefer.Success ? prefer.Groups[1].Value : "UTC" };
                    item["_" + edge] = new DateTimeOffset(inZone, zone.GetUtcOffset(inZone)).ToUniversalTime().ToString("o");
                }
                return item;
            }).Where(e => DateTimeOffset.Parse(e["_end"]!.GetValue<string>()) > startDateTime && DateTimeOffset.Parse(e["_start"]!.GetValue<string>()) < endDateTime)
              .Select(e => { e.Remove("_start"); e.Remove("_end"); return (JsonNode)e; }).ToArray();
            var skip = int.TryParse(context.Request.Query["$skip"], out var n) ? n : 0;
            var page = new JsonObject { ["value"] = new JsonArray(events.Skip(skip).Take(pageSize).ToArray()) };
            if (skip + pageSize < events.Length)
                page["@odata.nextLink"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?startDateTime={Uri.EscapeDataString(startDateTime.ToString("o"))}&endDateTime={Uri.EscapeDataString(endDateTime.ToString("o"))}&$skip={skip + pageSize}";
            return Results.Text(page.ToJsonString(), "application/json");
        });
    }

    private static bool IsBearer(HttpContext context, JsonNode token) =>
        token != null && context.Request.Headers.Authorization.ToString() == "Bearer " + token.GetValue<string>();

    private static IResult Unauthorized() =>
        Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>One page of the items: pageSize of them from the page token (an index) on, and the next token.</summary>
    private static JsonObject Page(IEnumerable<JsonNode> items, string pageToken, int pageSize)
    {
        var all = items.ToArray();
        var start = int.TryParse(pageToken, out var index) ? index : 0;
        var page = new JsonObject { ["items"] = new JsonArray(all.Skip(start).Take(pageSize).Select(i => i.DeepClone()).ToArray()) };
        if (start + pageSize < all.Length)
            page["nextPageToken"] = (start + pageSize).ToString();
        return page;
    }

    private static DateTimeOffset EventTime(JsonNode time) =>
        DateTimeOffset.Parse((time?["dateTime"] ?? time?["date"])!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Google Calendar v3: the calendar list, the colours and a calendar's events between timeMin
    /// and timeMax, each page of "pageSize" items, for the bearer token of the data file.
    /// </summary>
    private static void MapGoogleCalendar(WebApplication app, JsonObject google)
    {
        var calendars = google["calendars"]?.AsArray() ?? new JsonArray();
        var pageSize = google["pageSize"]?.GetValue<int>() ?? 100;
        app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext context, string? pageToken) =>
        {
            if (!IsBearer(context, google["token"]))
                return Unauthorized();
            var entries = calendars.Select(c => { var entry = c!.DeepClone().AsObject(); entry.Remove("events"); return (JsonNode)entry; });
            return Results.Text(Page(entries, pageToken, pageSize).ToJsonString(), "application/json");
        });
        app.MapGet("/calendar/v3/colors", (HttpContext context) =>
            IsBearer(context, google["token"])
                ? Results.Text(new JsonObject { ["calendar"] = google["colors"]?.DeepClone() ?? new JsonObject(), ["event"] = new JsonObject() }.ToJsonString(), "application/json")
                : Unauthorized());
        app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpContext context, string calendarId, DateTimeOffset? timeMin, DateTimeOffset? timeMax, string? pageToken) =>
        {
            if (!IsBearer(context, google["token"]))
                return Unauthorized();
            var calendar = calendars.FirstOrDefault(c => c?["id"]?.GetValue<string>() == calendarId);
            if (calendar == null)
                return Results.Json(new { error = new { code = 404, message = "Not Found" } }, statusCode: StatusCodes.Status404NotFound);
            var events = (calendar["events"]?.AsArray() ?? new JsonArray())
                .Where(e => (timeMin == null || EventTime(e!["end"]) > timeMin) && (timeMax == null || EventTime(e!["start"]) < timeMax));
            return Results.Text(Page(events!, pageToken, pageSize).ToJsonString(), "application/json");
        });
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

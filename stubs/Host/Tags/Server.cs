// Stand-in for the host application's server settings and its client of its own server: the
// configured server comes from the settings "Server:Id", "Server:Url", "Server:TagRefreshInterval"
// (seconds) and "Server:StateSyncPaused"; requests go over HTTP to that server's Url.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using ManicTime.Client.TagCombinations.ServerTagCombinations;

namespace ManicTime.Client.Synchronization
{
    public class SettingsServer
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public int? TagRefreshInterval { get; set; }
    }

    public static class ServerSettingsExtensions
    {
        public static SettingsServer GetServer(this IGlobalAppSettingsSnapshot snapshot)
        {
            var url = snapshot.Get<string>("Server:Url");
            return string.IsNullOrEmpty(url)
                ? null
                : new SettingsServer { Id = snapshot.Get<string>("Server:Id") ?? url, Url = url, TagRefreshInterval = snapshot.Get<int?>("Server:TagRefreshInterval") };
        }

        public static bool IsServerStateSyncPaused(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<bool?>("Server:StateSyncPaused") ?? false;
    }
}

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationList
    {
        public string ETag { get; set; }
        public string[] TagCombinations { get; set; }
    }

    public class ServerAvailableTagCombination
    {
        public string Tags { get; set; }
        public string Notes { get; set; }
        public bool IsApproved { get; set; }
    }

    public class ServerAvailableTagCombinationList
    {
        public string ETag { get; set; }
        public ServerAvailableTagCombination[] TagCombinations { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.ServerHttp
{
    /// <summary>A GET to the server; the ETag goes as If-None-Match, and "not modified" gives no list.</summary>
    public abstract class ServerHttpGetRequest<TResponse> where TResponse : ServerHttpResponse, new()
    {
        public string ETag { get; set; }

        public abstract string Path { get; }

        internal abstract void SetList(TResponse response, string json, string etag);
    }

    public abstract class ServerHttpResponse
    {
        /// <summary>Set when the request failed.</summary>
        public ExceptionInfo Exception { get; set; }
    }

    public class ServerHttpGetTagSourceResponse : ServerHttpResponse
    {
        public ServerTagCombinationList ServerTagCombinationList { get; set; }
    }

    public class ServerHttpGetAvailableTagSourceResponse : ServerHttpResponse
    {
        public ServerAvailableTagCombinationList ServerAvailableTagCombinationList { get; set; }
    }

    public class ServerHttpGetTagSourceRequest : ServerHttpGetRequest<ServerHttpGetTagSourceResponse>
    {
        public override string Path => "api/tags/allowed";

        internal override void SetList(ServerHttpGetTagSourceResponse response, string json, string etag) =>
            response.ServerTagCombinationList = new ServerTagCombinationList { ETag = etag, TagCombinations = JsonConvert.DeserializeObject<string[]>(json) };
    }

    public class ServerHttpGetAvailableTagSourceRequest : ServerHttpGetRequest<ServerHttpGetAvailableTagSourceResponse>
    {
        public ServerHttpGetAvailableTagSourceRequest(string etag) => ETag = etag;

        public override string Path => "api/tags/available";

        internal override void SetList(ServerHttpGetAvailableTagSourceResponse response, string json, string etag) =>
            response.ServerAvailableTagCombinationList = new ServerAvailableTagCombinationList { ETag = etag, TagCombinations = JsonConvert.DeserializeObject<ServerAvailableTagCombination[]>(json) };
    }
}

namespace Oblatix.ManicTime.Common.Messaging
{
    using global::ManicTime.Client.Synchronization;
    using Oblatix.ManicTime.Common.ServerHttp;

    public class MessageClient
    {
        private static readonly HttpClient Http = new();
        private readonly GlobalAppSettings _settings;

        public MessageClient(GlobalAppSettings settings) => _settings = settings;

        /// <summary>Sends the request to the configured server; a failure is returned in the response's Exception.</summary>
        public async Task<TResponse> GetAsync<TResponse>(ServerHttpGetRequest<TResponse> request) where TResponse : ServerHttpResponse, new()
        {
            var response = new TResponse();
            try
            {
                var server = _settings.GetSnapshot().GetServer() ?? throw new InvalidOperationException("No server is configured.");
                using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(server.Url.TrimEnd('/') + "/"), request.Path));
                if (request.ETag != null)
                    message.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(request.ETag));
                using var answer = await Http.SendAsync(message).ConfigureAwait(false);
                if (answer.StatusCode == HttpStatusCode.NotModified)
                    return response;
                answer.EnsureSuccessStatusCode();
                request.SetList(response, await answer.Content.ReadAsStringAsync().ConfigureAwait(false), answer.Headers.ETag?.Tag);
            }
            catch (Exception ex)
            {
                response.Exception = ExceptionInfo.Create(ex);
            }
            return response;
        }
    }
}

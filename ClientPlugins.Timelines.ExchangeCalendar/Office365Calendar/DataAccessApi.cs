/*
 * Fetches calendar events from Microsoft Graph in two steps. GetCalendarItems first asks for the
 * mailbox time zone, then requests the calendar view for the range and follows each
 * @odata.nextLink until none is left. Through a Prefer header it asks Graph to give event times in
 * that zone. Every call goes through GetAsync, which reads the address from settings at call time,
 * adds the bearer token, throws on any non-success status and parses the body with date strings
 * left as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the signed-in user's calendar from Microsoft Graph over REST with the bearer token.
    /// The address is the setting "Office365:GraphAddress", Graph's own by default.
    /// </summary>
    public class DataAccessApi
    {
        public const string GraphAddressSetting = "Office365:GraphAddress";
        private const string DefaultGraphAddress = "https://graph.microsoft.com/v1.0/";
        /// <summary>
        /// One client is shared by every instance. The token and Prefer headers are set on each
        /// request message rather than on the client, so calls with different tokens do not
        /// interfere.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly GlobalAppSettings _settings;

        public DataAccessApi(GlobalAppSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// The events between from and to, every page, their times in the mailbox's time zone.
        /// </summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var items = new List<CalendarItem>();
            // from and to are sent as UTC ending in "Z", so local 09:00 at UTC+2 becomes
            // 07:00:00Z. They are escaped so that characters such as ':' survive in the query
            // string.
            var next = "me/calendarView?startDateTime=" + Uri.EscapeDataString(ToGraphTime(from))
                       + "&endDateTime=" + Uri.EscapeDataString(ToGraphTime(to));
            while (next != null)
            {
                var page = await GetAsync(accessToken, next, timeZone.TimeZone).ConfigureAwait(false);
                items.AddRange(page["value"]?.ToObject<CalendarItem[]>() ?? Array.Empty<CalendarItem>());
                // nextLink is an absolute address, and new Uri(base, absolute) returns it
                // unchanged. A response without this property casts to null, which ends the loop.
                next = (string)page["@odata.nextLink"];
            }
            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            var result = await GetAsync(accessToken, "me/mailboxSettings/timeZone", null).ConfigureAwait(false);
            // The name of the mailbox's time zone, or null when the reply has no value.
            return new Office365TimeZone { TimeZone = (string)result["value"] };
        }

        private async Task<JObject> GetAsync(string accessToken, string relativeOrAbsoluteUri, string timeZone)
        {
            var address = _settings.GetSnapshot().Get<string>(GraphAddressSetting) ?? DefaultGraphAddress;
            // Trimming and then adding one slash makes the base end in exactly one '/'. A relative
            // path such as "me/calendarView" is then appended after "v1.0/" instead of replacing
            // the "v1.0" segment.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(address.TrimEnd('/') + "/"), relativeOrAbsoluteUri));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
            {
                // The time zone lookup passes null here, so it is made without a Prefer header.
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            }
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Microsoft Graph answered {(int)response.StatusCode} {response.ReasonPhrase}: {content}");
            }
            // DateParseHandling.None keeps date-time values as the raw strings Graph sent, and
            // leaves their conversion to the later ToObject call.
            return JsonConvert.DeserializeObject<JObject>(content, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static string ToGraphTime(DateTime time)
        {
            // ToUniversalTime treats an Unspecified value as local time.
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Fetches Office 365 calendar items and the calendar time zone setting through a data access API,
 * first checking that the shared credentials hold an access token valid for at least two more
 * minutes. A stale token triggers full authentication when no serialized token cache exists yet,
 * or a silent refresh otherwise. The token is then read from the shared credentials object. If a
 * timeline is passed, the new token, expiry and token cache are copied onto it and saved through
 * the messaging client, and the timestamp returned by the save is written back to it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Manages access to Office365 services.
    /// Provides access to the data API to the ExchangeCalendar data fetcher.
    /// </summary>
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;
        

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            _globCredentials = globCredentials;

            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }


        public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // The refresh must finish first, because the token is read from the shared credentials
            // only after this await.
            await RefreshTokenIfExpiredAsync(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarItems(_globCredentials.AccessToken, from, to).ConfigureAwait(false);
        }


        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfExpiredAsync(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }


        private async Task RefreshTokenIfExpiredAsync(ExchangeCalendarTimeline timeline)
        {
            // Refresh when token is expired or expiring
            if (_globCredentials.ValidUntilUtc >= DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(2)))
            {
                // Example: with the token valid until 10:05 UTC, at 10:02 the limit is 10:04, so
                // no refresh happens; at 10:03:30 the limit is 10:05:30, so it refreshes.
                return;
            }

            if (_globCredentials.SerializedTokenCache == null)
            {
                // Authenticate if we have no token cache available
                await _authentication.AuthenticateAsync().ConfigureAwait(false);
            }
            else
            {
                // Otherwise try to refresh silently
                await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
            }

            // Without a timeline, the refreshed credentials stay only in the shared credentials
            // object and are not saved.
            if (timeline != null)
            {
                // Reserialize cache, if any access token was refreshed
                SaveSerializedTokenCacheToTimeline(timeline);
            }
        }
        

        private void SaveSerializedTokenCacheToTimeline(ExchangeCalendarTimeline timeline)
        {
            // Save OAuth credentials
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            // Each token cache element is cast to int for storage on the timeline.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(x => (int) x).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

            // Blocks on the save synchronously, then copies the saved timeline's timestamp back
            // onto the passed object.
            Timeline updatedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = updatedTimeline.Timestamp;
        }

    }
}

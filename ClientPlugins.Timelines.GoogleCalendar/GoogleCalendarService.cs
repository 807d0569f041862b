/*
 * Reads a user's calendars and events through the Google Calendar v3 API with read-only OAuth2
 * access, keeping tokens in a file store under the timeline key. Each public call builds a fresh
 * CalendarService through GetServices, which authorizes via GetCredentialsAsync, and disposes it
 * when the call ends. GetCalendarEvents loads the shared CalendarColors map on first use and
 * passes it, with the range and calendar ids, to GoogleApiService. GetCalendarList turns each
 * calendar entry into an unchecked list item with a brush made from its background color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Shared by every authorization; each timelineKey is stored as its own user entry, so
        /// different timelines keep separate tokens.
        /// </summary>
        private readonly FileDataStore _credentialStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Null until LoadColors runs; after that, later event requests reuse it, and the setter
        /// lets callers replace or reset it.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarsColors;

        /// <summary>
        /// Collection of calendar colors.
        /// </summary>
        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get => _calendarsColors;
            set => _calendarsColors = value;
        }

        /// <summary>
        /// Creates the service with a credential store at the supplied path.
        /// </summary>
        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "NOTAVAILABLE";
            _clientId = "YOUR_GOOGLE_CLIENT_ID";
            // Passing true makes keyPath an absolute folder rather than one relative to the user's
            // application data folder.
            _credentialStore = new FileDataStore(keyPath, true);         
        }

        /// <summary>
        /// Returns Google Calendar OAuth2 user credentials.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // We are using our own secrets
            ClientSecrets clientSecrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            };
            // With read-only scope, the tokens can list calendars and events but cannot change
            // them.
            string[] scopes = { CalendarService.Scope.CalendarReadonly };
            try
            {
                // Reuses a stored token for timelineKey if one exists; otherwise it runs the
                // browser consent flow and saves the result to the store.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    clientSecrets,
                scopes,
                timelineKey,
            cancellationToken, _credentialStore).ConfigureAwait(false);
            }
            catch (ArgumentException ae)
            {
                // Only an ArgumentException is turned into this generic exception; other
                // authorization failures pass through unchanged.
                throw new Exception("Failed to get Calendar credentials. You probaly are with firewall active.");
            }
        }

        /// <summary>
        /// Get calendar events from specific timeframe.
        /// </summary>
        /// <param name="from">Timeframe start.</param>
        /// <param name="to">Timeframe end.</param>
        /// <param name="calendarIds">Calendar unique identifiers.</param>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are fetched once per service instance; later calls reuse the cached map
            // whatever timeline key they pass.
            if (CalendarColors == null)
                await LoadColors(timelineKey);
            // The service is disposed when the method returns, after the awaited fetch has
            // finished.
            using var service = await GetServices(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        /// <summary>
        /// Get available Google calendars.
        /// </summary>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var service = await GetServices(timelineKey).ConfigureAwait(false);
            // Entries are converted in the order the API returns them.
            return (await GoogleApiService.GetCalendarListAsync(service)).Items.Select(CreateCalendarListItem).ToArray();
        }


        private async Task LoadColors(string timelineKey)
        {
            using var service = await GetServices(timelineKey).ConfigureAwait(false);

            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        /// <summary>
        /// Each call creates a new client and runs authorization again, and the caller owns and
        /// disposes the returned service.
        /// </summary>
        private async Task<CalendarService> GetServices(string timelineKey)
        {
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = "CyveTor Online Calendar Plugin"
            });
            return service;
        }

        private GoogleCalendarListItem CreateCalendarListItem(CalendarListEntry listEntry)
        {
            GoogleCalendarListItem item = new GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = listEntry.Summary,
                Id = listEntry.Id,
                Description = listEntry.Description,
                BackgroundColor = new SolidColorBrush(ToWindowsColor(listEntry.BackgroundColor.ToArgb()))
            };
            return item;
        }

        /// <summary>
        /// Unpacks a 32-bit ARGB int for a WPF brush, e.g. 0xFF336699 gives A=255, R=51, G=102,
        /// B=153.
        /// </summary>
        private System.Windows.Media.Color ToWindowsColor(int argb)
        {
            var col = System.Drawing.Color.FromArgb(argb);
            // Copies all four channels, alpha included.
            return System.Windows.Media.Color.FromArgb(col.A, col.R, col.G, col.B);
        }
    }
}

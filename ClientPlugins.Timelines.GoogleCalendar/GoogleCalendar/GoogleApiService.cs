/*
 * Wraps the Google Calendar v3 client for the timeline. GetCalendarEventsAsync first loads the
 * whole calendar list to find each chosen calendar's title and colour, then lists that calendar's
 * events page by page over from..to and converts them to CalendarEvent in local time. Every paged
 * call loops until NextPageToken is null and treats a page with null Items as empty. Colours come
 * from the palette returned by GetColorsAsync, which the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Reads calendars, their colours and their events through the Calendar v3 client.
    /// </summary>
    public static class GoogleApiService
    {
        /// <summary>
        /// The user's calendar list, every page.
        /// </summary>
        public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            var result = new CalendarList { Items = new List<CalendarListEntry>() };
            // A null token requests the first page.
            string pageToken = null;
            do
            {
                var request = service.CalendarList.List();
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                foreach (var entry in page.Items ?? Enumerable.Empty<CalendarListEntry>())
                    result.Items.Add(entry);
                pageToken = page.NextPageToken;
            } while (pageToken != null);
            return result;
        }

        /// <summary>
        /// The calendar colours by colour id.
        /// </summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            return colors.Calendar ?? new Dictionary<string, ColorDefinition>();
        }

        /// <summary>
        /// One group per chosen calendar, with its title and colour, holding its events between
        /// from and to as single events (recurring ones expanded), every page.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            // The calendars are keyed by id; a duplicate id would make ToDictionary throw.
            var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items.ToDictionary(c => c.Id);
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds ?? Array.Empty<string>())
            {
                // An id missing from the list leaves calendar null, so its title falls back to the
                // id and its colour to 0.
                calendars.TryGetValue(calendarId, out var calendar);
                var events = new List<CalendarEvent>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMin = ToRfc3339(from);
                    request.TimeMax = ToRfc3339(to);
                    // SingleEvents asks the API to return each occurrence of a recurring event as
                    // its own event.
                    request.SingleEvents = true;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange((page.Items ?? Enumerable.Empty<Event>()).Select(ToCalendarEvent));
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = GetColor(calendar, colors),
                    CalendarEvents = events.ToArray()
                });
            }
            return groups.ToArray();
        }

        /// <summary>
        /// The calendar's colour from its colour id, else its own background colour, opaque.
        /// </summary>
        private static int GetColor(CalendarListEntry calendar, IDictionary<string, ColorDefinition> colors)
        {
            ColorDefinition definition = null;
            // The colour id wins when the palette has it. Otherwise the calendar's own
            // BackgroundColor is used, so "#9fe1e7" becomes 0xFF9FE1E7.
            var background = calendar?.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out definition)
                ? definition.Background
                : calendar?.BackgroundColor;
            // 0 stands for no colour, which is fully transparent black.
            return background == null ? 0 : background.ToArgb();
        }

        private static CalendarEvent ToCalendarEvent(Event item)
        {
            // An event is treated as all-day when its start has a date-only value instead of a
            // date-time.
            var isAllDay = item.Start?.Date != null;
            return new CalendarEvent
            {
                Id = item.Id,
                Summary = item.Summary,
                Location = item.Location,
                Description = item.Description,
                IsAllDay = isAllDay,
                StartTime = ToLocalTime(item.Start),
                EndTime = ToLocalTime(item.End)
            };
        }

        /// <summary>
        /// A date-time in local time; an all-day date is local midnight.
        /// </summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            if (time?.DateTimeRaw != null)
                return DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
            if (time?.Date != null)
                return new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A missing time becomes default(DateTimeOffset), which is year 1 with offset zero.
            return default;
        }

        /// <summary>
        /// A Local or Unspecified time gets the machine's offset, such as "+02:00", while a Utc
        /// time gets "+00:00".
        /// </summary>
        private static string ToRfc3339(DateTime time) =>
            new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}

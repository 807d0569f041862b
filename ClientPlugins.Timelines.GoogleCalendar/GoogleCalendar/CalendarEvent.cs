/*
 * A plain data holder filled by GoogleApiService. An all-day event's times are local midnights,
 * and a missing time stays default(DateTimeOffset).
 */
using System;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// One event, its times in local time.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>
    /// An event of the calendar view, as Microsoft Graph gives it.
    /// </summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<object> Categories { get; set; }
    }

    /// <summary>
    /// A wall-clock time and the time zone it is in.
    /// </summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The mailbox's time zone, the one the calendar view's times are given in.
    /// </summary>
    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    /// <summary>
    /// An event's start and end in local time.
    /// </summary>
    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}

using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The event's start and end, converted from the calendar's time zone to local time and
        /// clipped to from..to; null when the event does not overlap that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem calendarItem, TimeZoneInfo calendarTimeZone, DateTime from, DateTime to)
        {
            var start = ToLocal(calendarItem.Start.DateTime, calendarTimeZone);
            var end = ToLocal(calendarItem.End.DateTime, calendarTimeZone);
            if (end <= from || start >= to)
            {
                return null;
            }
            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }

        private static DateTime ToLocal(DateTime time, TimeZoneInfo timeZone)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        }
    }
}

/*
 * Holds a timeline's two settings, a group color and the names of the calendars to show, in the
 * base class's Properties collection under each property's own name. Reads go through
 * GetPropertyValueOrDefault, so an unset entry yields that method's fallback.
 */
using System;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
            // Assigning through the indexer stores the value under the property name, and a later
            // read returns it.
            set => Properties[nameof(GroupColor)] = value;
        }
        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            set => Properties[nameof(CalendarsToShow)] = value;
        }
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

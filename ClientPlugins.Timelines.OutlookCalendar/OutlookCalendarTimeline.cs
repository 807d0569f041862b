/*
 * Timeline that keeps its plugin settings in the inherited Properties dictionary, under keys
 * prefixed with the plugin's timeline type name. It stores the chosen Outlook calendars and
 * whether to group by category. Each getter writes its default back into Properties when the value
 * is missing.
 */
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{

    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            var value = this.GetPropertyValueOrDefault<List<OutlookCalendar>>(OutlookCalendarPlugin.TimelineTypeName + ".OutlookCalendars");

            if(value == null)
            {
                // A missing list is replaced by an empty one and stored through the setter, so
                // callers never get null.
                value = OutlookCalendars = new List<OutlookCalendar>();
            }    

            return value;
        }
        set
        {
            Properties[OutlookCalendarPlugin.TimelineTypeName + ".OutlookCalendars"] = value;
        }
    }

    public bool UseCategories
    {
        get
        {
            var value = this.GetPropertyValueOrDefault<bool?>(OutlookCalendarPlugin.TimelineTypeName + ".UseCategories");

            if(value == null)
            {
                // When unset, grouping by categories defaults to on, and that default is stored.
                UseCategories = true;
                return true;

            }

            return (bool)value;

        }
        set
        {
            Properties[OutlookCalendarPlugin.TimelineTypeName + ".UseCategories"] = value;
        }
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}

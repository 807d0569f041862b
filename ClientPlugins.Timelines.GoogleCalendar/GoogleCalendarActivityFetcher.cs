/*
 * Supplies activities for a Google Calendar timeline by asking the importer for events one day at
 * a time, from the last requested day back to the first. Each day's window respects the global
 * day-start shift, and the importer receives factories that create groups and activities tied to
 * the timeline.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory, 
        GoogleCalendarImporter googleCalendarImporter, 
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }
    
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The cast throws InvalidCastException for any other timeline type; because this is an
        // iterator, that happens on first enumeration, not at the call.
        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
        // Read once, so every day in this enumeration uses the same shift.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Inclusive range walked backwards, so a startDate above endDate yields nothing; within
        // each day, events come latest end time first.
        for (var currentStartDate = endDate; currentStartDate >= startDate; currentStartDate--)
        {
            foreach (var activity in _googleCalendarImporter
                         .GetEvents(googleCalendarTimeline.TimelineKey,
                             () => _timelineEntityFactory.Create<Group>(googleCalendarTimeline),
                             () => _timelineEntityFactory.Create<Activity>(googleCalendarTimeline), googleCalendarTimeline.CalendarsToShow,
                             currentStartDate.AsStartDateTime(dayStartShift),
                             (currentStartDate + 1).AsStartDateTime(dayStartShift))
                         .OrderByDescending(a => a.EndTime))
                yield return activity;
        }
    }
    
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;
}

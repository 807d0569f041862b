/*
 * Turns calendar events into activities for a range of day numbers. It walks from endDate down to
 * startDate, and for each day asks OutlookCalendarImporter for events in that day's window. The
 * two factory callbacks let the importer create Group and Activity entities tied to this timeline.
 * Because the method is an iterator, each day is imported only as the caller reads further into
 * the sequence.
 */
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The cast throws if the timeline is of another type, but only once enumeration
            // starts, not when Enumerate is called.
            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

            // The shift is read once, so every day in one enumeration uses the same snapshot.
            var timelineDayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counting down yields the newest day first; if startDate is greater than endDate,
            // nothing is yielded.
            for (var currentDate = endDate; currentDate >= startDate; currentDate--)
            {
                // The window runs from this day's shifted start to the next day's shifted start,
                // so day 5 covers start(5) up to start(6).
                var list = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                                                             outlookCalendarTimeline.UseCategories,
                                                             () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                                             () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                                             currentDate.AsStartDateTime(timelineDayStartShift),
                                                             (currentDate + 1).AsStartDateTime(timelineDayStartShift),
                                                             timelineDayStartShift);
                
                // Sorting by EndTime descending within each day keeps the whole sequence running
                // backwards in time.
                foreach (var activity in list.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}

/*
 * Loads calendar events for the day view on a worker thread and reports them through
 * onLoadComplete. onLoadComplete is called once per timeline, each time with a one-entry
 * dictionary, so callers receive results piecemeal rather than all at once. A failure on one
 * timeline is logged and reported as a null result with its exception, and the loop then moves to
 * the next timeline. All callbacks run on the worker thread, not the caller's thread.
 */
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and all importing happens on the queued work item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A per-timeline try means one broken calendar does not stop the remaining
                        // timelines from loading.
                        try
                        {
                            // A failed cast here is caught by the inner handler and reported for
                            // just this timeline.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                            // The result carries no folders, and the day start shift is read again
                            // from a fresh snapshot for each timeline.
                            onLoadComplete(new[] { timeline }
                                .ToDictionary(t => t, t => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                              outlookCalendarTimeline.OutlookCalendars,
                                                         outlookCalendarTimeline.UseCategories,
                                                         () =>
                                                             _timelineEntityFactory.Create<Group>(
                                                                 outlookCalendarTimeline),
                                                         () => _timelineEntityFactory.Create<Activity>(
                                                             outlookCalendarTimeline),
                                              fromLocalTime, toLocalTime,
                                              _globalAppSettings.GetSnapshot()
                                                                .GetDayStartShift()),
                                          Array.Empty<Folder>(), null)), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);

                            // A null result paired with the exception tells the caller that this
                            // timeline failed.
                            onLoadComplete(new[] { timeline }
                                .ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // This handler catches errors that escape the loop, including an exception
                    // thrown by onLoadComplete inside the inner catch. It then reports null for
                    // every timeline, so a timeline that was already delivered can be reported a
                    // second time.
                    ApplicationLog.WriteError(exception);

                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}

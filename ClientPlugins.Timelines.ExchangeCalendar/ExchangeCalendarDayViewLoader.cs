/*
 * Loads calendar activities for the day view away from the caller. BeginLoad queues one work item
 * through ThreadHelper. That work item reads the day-start shift and then loops over the requested
 * timelines. For each timeline it calls the fetcher's static Import with entity factories,
 * credentials, the calendar service, ipe and the shift. It reports each timeline through its own
 * onLoadComplete call, so a failure affects only that timeline's result.
 */
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.ipe = ipe;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {            
            // All loading and every onLoadComplete call happen inside this queued lambda, not on
            // the thread that called BeginLoad.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // The shift is taken once from a settings snapshot before the loop, so every
                // timeline in one call is loaded with the same day-start shift.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // A new dictionary is built for each timeline, so the callback owns it; a null
                    // exception means success, and a failing timeline is reported with a null
                    // result and its exception without stopping the others.
                    var dayViewLoadResults = new Dictionary<Timeline, DayViewLoadResult>();
                    Exception error = null;
                    try
                    {
                        // The cast requires every key to be an ExchangeCalendarTimeline. Any other
                        // timeline throws InvalidCastException, which the catch below reports for
                        // that timeline alone. The lambdas capture the loop variable, so the
                        // created entities belong to the current timeline.
                        var activities = ExchangeCalendarActivityFetcher.Import((ExchangeCalendarTimeline)timeline,
                            () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, credentials, office365CalenderService, ipe, dayStartShift);
                        // The result holds the imported activities, an empty folder array and null
                        // as its third argument.
                        dayViewLoadResults[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                    }
                    catch (Exception exception)
                    {
                        // The exception is logged here and also handed to the callback, so it is
                        // both recorded and reported.
                        ApplicationLog.WriteError(exception);
                        dayViewLoadResults[timeline] = null;
                        error = exception;
                    }
                    // The call sits inside the loop, after the try block, so the caller receives
                    // one callback per timeline rather than one combined result.
                    onLoadComplete.Invoke(dayViewLoadResults, error);
                }
            });
        }
    }
}

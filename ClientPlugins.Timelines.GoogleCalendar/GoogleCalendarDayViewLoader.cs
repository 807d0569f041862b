/*
 * Loads Google Calendar activities for the day view on a queued background work item and reports
 * each timeline through the completion callback on its own. For each timeline it asks
 * GoogleCalendarImporter for events between the two local times, passing factories bound to that
 * timeline, and wraps the activities in a DayViewLoadResult with an empty folder list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Implements IDayViewLoader for timelines that are GoogleCalendarTimeline instances; the
    /// importer does the fetching and mapping.
    /// </summary>
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter
            )
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Returns at once, since the work is queued; onLoadComplete may then be called several
        /// times, once per timeline key, each time with a one-entry dictionary.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    try
                    {
                        // Each timeline has its own try block, so one failing calendar account
                        // does not stop the rest from loading.
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            try
                            {
                                // A null exception argument marks a successful load for this
                                // timeline.
                                onLoadComplete(
                                    new[] { timeline }
                                        .ToDictionary(
                                            a => a,
                                            a =>
                                            {
                                                // A timeline of another type throws
                                                // InvalidCastException here, which the inner catch
                                                // reports as a failure for that timeline only.
                                                var t = (GoogleCalendarTimeline)a;
                                                return new DayViewLoadResult(
                                                    _googleCalendarImporter.GetEvents(
                                                        t.TimelineKey,
                                                        () => _timelineEntityFactory.Create<Group>(timeline),
                                                        () => _timelineEntityFactory.Create<Activity>(timeline),
                                                        t.CalendarsToShow,
                                                        fromLocalTime, toLocalTime
                                                    ),
                                                    new Folder[0],
                                                    null
                                                );
                                            }
                                        ),
                                    null
                                );
                            }
                            catch (Exception e)
                            {
                                // On failure the timeline still gets a callback, with a null
                                // result and the exception, and the loop moves on to the next key.
                                onLoadComplete(
                                    new[] { timeline }
                                        .ToDictionary(
                                            a => a,
                                            a => (DayViewLoadResult)null
                                        ),
                                    e
                                );
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Catches errors raised outside the per-timeline blocks and reports every
                        // key with a null result and the same exception.
                        onLoadComplete(
                            timelinesWithTimestamps.Keys.ToDictionary(
                                a => a,
                                a => (DayViewLoadResult)null
                            ),
                            e
                        );
                    }
                }
            );
        }
    }
}

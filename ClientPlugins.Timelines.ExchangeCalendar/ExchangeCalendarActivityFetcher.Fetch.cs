using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.DayStartShifting;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher
    {
        /// <summary>
        /// Imports each day from startDate to endDate, each from its shifted start to the next
        /// day's.
        /// </summary>
        private IEnumerable<Activity> Fetch(Timeline timeline, int startDate, int endDate, Func<Group> createGroup, Func<Activity> createActivity)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            var activities = new List<Activity>();
            for (var currentDate = startDate; currentDate <= endDate; currentDate++)
            {
                activities.AddRange(Import(exchangeCalendarTimeline, createGroup, createActivity,
                    currentDate.AsStartDateTime(dayStartShift), (currentDate + 1).AsStartDateTime(dayStartShift),
                    credentials, office365CalenderService, ipe, dayStartShift));
            }
            return activities;
        }

        /// <summary>
        /// The timeline's events from..to; a timeline holding a token first makes it the shared
        /// credentials, which the cloud import reads.
        /// </summary>
        internal static Activity[] Import(ExchangeCalendarTimeline timeline, Func<Group> createGroup, Func<Activity> createActivity, DateTime from, DateTime to,
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, TimeSpan dayStartShift)
        {
            if (timeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }
            return ExchangeCalendarImporter.GetEvents(timeline, createGroup, createActivity, from, to, office365CalenderService, ipe.Decrypt, dayStartShift);
        }
    }
}

/*
 * Produces the activities of a calendar timeline for the host's activity queries. Enumerate passes
 * Fetch two factory delegates that create entities for the requested timeline. It then returns
 * Fetch's activities sorted by end time. The constructor only stores the factory, credentials,
 * calendar service, ipe and settings for later calls.
 */
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.ipe = ipe;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The delegates bind every new Group or Activity to the requested timeline, so Fetch
            // can create entities without being given the factory or the timeline for that
            // purpose.
            Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);
            var activities = Fetch(timeline, startDate, endDate, createGroup, createActivity);
            // Enumerate is an iterator, so Fetch runs only once the caller starts enumerating.
            // OrderBy then reads all fetched activities before yielding the first, in ascending
            // EndTime order. Equal end times keep Fetch's order because OrderBy is stable.
            foreach (var activity in activities.OrderBy(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}

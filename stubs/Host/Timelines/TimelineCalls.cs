// The host application's part in using a timeline source: create a timeline through the registered
// factory with its stored properties, run the day view loader for a range and the activity fetcher
// for days.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;

namespace HostStandIn
{
    public static class TimelineCalls
    {
        public static TimelineRegistry Timelines(this PluginHost host) => host.Provider.GetRequiredService<TimelineRegistry>();

        /// <summary>
        /// A timeline of the source type; "DisplayName" and "TimelineKey" in the JSON object set
        /// those, every other member is a stored property.
        /// </summary>
        public static Timeline CreateTimeline(this PluginHost host, string sourceTypeName, string json)
        {
            var timeline = host.Timelines().Create(sourceTypeName, "");
            foreach (var property in JsonDocument.Parse(json).RootElement.EnumerateObject())
            {
                if (property.Name == "DisplayName")
                    timeline.DisplayName = property.Value.GetString();
                else if (property.Name == "TimelineKey")
                    timeline.TimelineKey = property.Value.GetString();
                else
                    timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
            }
            return timeline;
        }

        /// <summary>Runs the registered day view loader and waits for its answer about the timeline.</summary>
        public static (DayViewLoadResult Result, Exception Error) LoadDayView(this PluginHost host, Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
        {
            (DayViewLoadResult, Exception) answer = default;
            using var done = new ManualResetEventSlim();
            host.Timelines().DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, fromLocalTime, toLocalTime,
                (results, error) =>
                {
                    answer = (results.GetValueOrDefault(timeline), error);
                    done.Set();
                });
            if (!done.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("The day view loader did not answer.");
            return answer;
        }

        public static Activity[] FetchActivities(this PluginHost host, Timeline timeline, int startDay, int endDay) =>
            host.Timelines().ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, startDay, endDay, null, DefaultNodeBehavior.Expanded).ToArray();
    }
}

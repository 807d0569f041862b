// Stand-in for the host application's timeline registries and the calls it makes on a timeline
// source: the activity fetcher (day numbers) and the day view loader (local times).
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;

namespace Oblatix.ManicTime.Client.Plugins
{
    public enum DefaultNodeBehavior
    {
        Expanded,
        Collapsed,
    }

    public interface IActivityFetcher
    {
        /// <summary>The activities of the days startDate..endDate (day numbers), both included.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Oblatix.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Oblatix.ManicTime.Client
{
    using Oblatix.ManicTime.Client.Plugins;
    using Oblatix.ManicTime.Client.Views.DayView;

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<TimelineEntity> factory);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }

    /// <summary>What the parts registered, and the timeline and entity factories built on it.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private int _lastGroupId;

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<TimelineEntity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline => TimelineFactories[timelineTypeName] = factory;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<TimelineEntity> factory) => EntityFactories[timelineTypeName] = factory;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) => AddTimelineViewModelFactories[sourceTypeName] = factory;

        /// <summary>A new timeline of the registered type, with its source type and address.</summary>
        public Timeline Create(string timelineTypeName, string sourceAddress)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = timelineTypeName;
            timeline.SourceAddress = sourceAddress;
            return timeline;
        }

        /// <summary>An entity of the timeline: its type's registered entity where that is a T, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : TimelineEntity
        {
            var entity = EntityFactories.TryGetValue(timeline.TypeName ?? "", out var factory) && factory() is T registered
                ? registered
                : Activator.CreateInstance<T>();
            entity.Timeline = timeline;
            if (entity is Group group)
            {
                group.GroupId = System.Threading.Interlocked.Increment(ref _lastGroupId).ToString();
                group.DisplayName = timeline.GetDisplayName();
            }
            return entity;
        }
    }
}

namespace Oblatix.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceAddress);
    }
}

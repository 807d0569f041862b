// Stand-in for the host application's tag sources: a tag source creates live instances from saved
// ones; the tag source service keeps the saved instances, their live instances and the tag cache,
// and refreshes each live instance on its interval.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Common.TagSources
{
    public interface ITagSourceSettings
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TagSourceSettingsAttribute : Attribute
    {
        public TagSourceSettingsAttribute(Type settingsType) => SettingsType = settingsType;

        public Type SettingsType { get; }
    }

    public class ServiceInfo
    {
        public ServiceInfo(string id) => Id = id;

        public string Id { get; }
    }

    public class TagSourceItem
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
        public bool IsApproved { get; set; }
    }

    public interface ITagSourceCache
    {
        void Update(long instanceId, TagSourceItem[] items, string timestamp, bool replace);

        TagSourceItem[] GetItems(long instanceId);

        string GetTimestamp(long instanceId);
    }

    public class TagSourceCache : ITagSourceCache
    {
        private readonly Dictionary<long, (TagSourceItem[] Items, string Timestamp)> _entries = new();

        public void Update(long instanceId, TagSourceItem[] items, string timestamp, bool replace)
        {
            lock (_entries)
            {
                var kept = !replace && _entries.TryGetValue(instanceId, out var old) ? old.Items : Array.Empty<TagSourceItem>();
                _entries[instanceId] = (kept.Concat(items).ToArray(), timestamp);
            }
        }

        public TagSourceItem[] GetItems(long instanceId)
        {
            lock (_entries)
                return _entries.TryGetValue(instanceId, out var entry) ? entry.Items : Array.Empty<TagSourceItem>();
        }

        public string GetTimestamp(long instanceId)
        {
            lock (_entries)
                return _entries.TryGetValue(instanceId, out var entry) ? entry.Timestamp : null;
        }
    }

    public interface ITagSource
    {
        ServiceInfo ServiceInfo { get; set; }

        BasicTagSourceInstance CreateInstance(TagSourceInstance instance, string cacheTimestamp);
    }

    public abstract class BasicTagSource : ITagSource
    {
        protected BasicTagSource(ITagSourceCache tagSourceCache) => TagSourceCache = tagSourceCache;

        protected ITagSourceCache TagSourceCache { get; }

        /// <summary>Handed in by the host when it loads the part.</summary>
        public ServiceInfo ServiceInfo { get; set; }

        public BasicTagSourceInstance CreateInstance(TagSourceInstance instance, string cacheTimestamp)
        {
            var live = CreateServerTagSourceInstance(instance.Settings, cacheTimestamp);
            live.InstanceId = instance.Id;
            live.TagSourceCache = TagSourceCache;
            return live;
        }

        protected abstract BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp);
    }

    /// <summary>A live instance: the host calls Update on the refresh interval.</summary>
    public abstract class BasicTagSourceInstance : IDisposable
    {
        private readonly Timer _timer;

        protected BasicTagSourceInstance()
        {
            _timer = new Timer(_ => RunUpdate());
            RefreshInterval = DefaultUpdateInterval;
        }

        public long InstanceId { get; internal set; }

        public ITagSourceCache TagSourceCache { get; internal set; }

        public TimeSpan DefaultUpdateInterval => TimeSpan.FromMinutes(10);

        public TimeSpan RefreshInterval { get; private set; }

        public Exception LastUpdateError { get; private set; }

        protected abstract void Update();

        public abstract void UpdateSettings(ITagSourceSettings settings);

        protected void UpdateRefreshInterval(TimeSpan interval) => RefreshInterval = interval;

        /// <summary>The host's refresh: runs Update now, keeping its failure.</summary>
        public void RunUpdate()
        {
            try
            {
                Update();
                LastUpdateError = null;
            }
            catch (Exception ex)
            {
                LastUpdateError = ex;
                ApplicationLog.WriteError(ex);
            }
        }

        internal void StartRefresh() => _timer.Change(RefreshInterval, RefreshInterval);

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>A saved tag source instance.</summary>
    public class TagSourceInstance
    {
        public TagSourceInstance(long id, ITagSource tagSource, string name, string description, bool isEnabled, ITagSourceSettings settings,
            DateTime? lastSuccessUpdateTime, DateTime? lastUpdateTime, ExceptionInfo lastUpdateError, DateTime updatedUtcTime, string timestamp)
        {
            Id = id;
            TagSource = tagSource;
            Name = name;
            Description = description;
            IsEnabled = isEnabled;
            Settings = settings;
            LastSuccessUpdateTime = lastSuccessUpdateTime;
            LastUpdateTime = lastUpdateTime;
            LastUpdateError = lastUpdateError;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        public long Id { get; internal set; }
        public ITagSource TagSource { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsEnabled { get; }
        public ITagSourceSettings Settings { get; }
        public DateTime? LastSuccessUpdateTime { get; }
        public DateTime? LastUpdateTime { get; }
        public ExceptionInfo LastUpdateError { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }
    }

    public class TagSourceService
    {
        private readonly object _sync = new();
        private readonly List<ITagSource> _tagSources;
        private readonly ITagSourceCache _cache;
        private readonly Dictionary<long, (TagSourceInstance Saved, BasicTagSourceInstance Live)> _instances = new();
        private long _lastId;

        public TagSourceService(IEnumerable<ITagSource> tagSources, ITagSourceCache cache)
        {
            _tagSources = tagSources.ToList();
            _cache = cache;
        }

        public int SaveCount { get; private set; }

        public IEnumerable<ITagSource> GetTagSources() => _tagSources;

        public TagSourceInstance[] GetTagSourceInstances()
        {
            lock (_sync)
                return _instances.Values.Select(i => i.Saved).ToArray();
        }

        public BasicTagSourceInstance GetLiveInstance(long id)
        {
            lock (_sync)
                return _instances.TryGetValue(id, out var entry) ? entry.Live : null;
        }

        /// <summary>Saves the instance (a new one gets an id) and creates or replaces its live instance.</summary>
        public void SaveTagSourceInstance(TagSourceInstance instance)
        {
            lock (_sync)
            {
                if (instance.Id == 0)
                    instance.Id = ++_lastId;
                if (_instances.TryGetValue(instance.Id, out var old))
                    old.Live.Dispose();
                var live = instance.TagSource.CreateInstance(instance, _cache.GetTimestamp(instance.Id) ?? instance.Timestamp);
                _instances[instance.Id] = (instance, live);
                live.StartRefresh();
                SaveCount++;
            }
        }

        public void RemoveTagSourceInstance(long id)
        {
            lock (_sync)
            {
                if (_instances.Remove(id, out var old))
                    old.Live.Dispose();
            }
        }
    }
}

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>The single tags of a combination such as "client, project", each once whatever its casing.</summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination) =>
            (tagCombination ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

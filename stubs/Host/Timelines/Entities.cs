// Stand-in for the host application's timeline model: timelines with their stored properties,
// and the entities (groups, activities, folders) a timeline source produces.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Oblatix.ManicTime.Plugins
{
    public abstract class TimelineEntity
    {
        public string SourceId { get; set; }
        public Timelines.Timeline Timeline { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timelines.Timeline timeline) where T : TimelineEntity;
    }
}

namespace Oblatix.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Oblatix.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Groups.Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Oblatix.ManicTime.Plugins.Folders
{
    public class Folder : TimelineEntity
    {
        public string DisplayName { get; set; }
    }
}

namespace Oblatix.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getName;

        public TimelineType(string spec, string typeName, Func<string> getName)
        {
            Spec = spec;
            TypeName = typeName;
            _getName = getName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getName();
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getName)
        {
            Name = name;
            GetName = getName;
        }

        public string Name { get; }
        public Func<string> GetName { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string topic) { HelpTopic = topic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    /// <summary>A timeline and its stored properties; a stored value is read back as the type asked for.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new();
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public object Timestamp { get; set; }

        public string GetDisplayName() => string.IsNullOrEmpty(DisplayName) ? _getDefaultDisplayName(this) : DisplayName;

        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            var json = value is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(value);
            return JsonSerializer.Deserialize<T>(json);
        }
    }
}

// Stand-in for the host's plug-in API: timelines, their entities and the registries the plug-ins fill.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Creates groups and activities of the kind the plug-in registered for the timeline's type.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    /// <summary>One object per type name, shared by every timeline of that type.</summary>
    public class TimelineType
    {
        private static readonly ConcurrentDictionary<string, TimelineType> Types = new();

        public TimelineType(string spec, string name, Func<string> getDefaultDisplayName) : this(name)
        {
            GetDefaultDisplayName = getDefaultDisplayName;
            Types[name] = this;
        }

        private TimelineType(string name)
        {
            Name = name;
            GetDefaultDisplayName = () => name;
        }

        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }
        public Func<string> GetDefaultDisplayName { get; set; }
        public Func<object, object, object, object, string> GetActivityIconPath { get; set; }

        public static TimelineType Get(string name) => Types.GetOrAdd(name, n => new TimelineType(n));

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>default(T) when the key is absent; a value read from a timeline file is converted to T.</summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }

    /// <summary>Registers a timeline type with the factory that creates its timelines.</summary>
    public class TimelineTypeFactory(ITimelineTypeRegistry registry)
    {
        public void Register(Func<Timeline> createTimeline)
        {
            var timelineType = createTimeline().TimelineType;
            registry.RegisterTimeline(timelineType);
            registry.RegisterTimelineFactory(timelineType.Name, createTimeline);
        }
    }
}

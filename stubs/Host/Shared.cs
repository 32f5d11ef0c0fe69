// Stand-in for the host's shared helpers, settings and log: only the members the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared
{
    public static class ConfigConstants
    {
        public const string JUMP_LIST_RECENT_FILES_ENABLED = "JumpListRecentFilesEnabled";
    }

    /// <summary>Keeps at most the given number of entries, each for the given lifetime; the least recently used goes first.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int maximumEntriesCount;
        private readonly TimeSpan lifetime;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> entries = new();

        public LruCache(int maximumEntriesCount, TimeSpan lifetime)
        {
            this.maximumEntriesCount = maximumEntriesCount;
            this.lifetime = lifetime;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (entries)
            {
                var node = Find(key);
                if (node == null)
                    return default;
                if (DateTime.UtcNow - node.Value.Added > lifetime)
                {
                    entries.Remove(node);
                    return default;
                }
                entries.Remove(node);
                entries.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            lock (entries)
            {
                var node = Find(key);
                if (node != null)
                    entries.Remove(node);
                entries.AddFirst((key, value, DateTime.UtcNow));
                if (entries.Count > maximumEntriesCount)
                    entries.RemoveLast();
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime Added)> Find(TKey key)
        {
            for (var node = entries.First; node != null; node = node.Next)
                if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    return node;
            return null;
        }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    /// <summary>The host's settings: data folder, day start shift and named values.</summary>
    public class GlobalAppSettings
    {
        private Snapshot current;
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir, TimeSpan dayStartShift, IDictionary<string, object> values)
        {
            current = new Snapshot(dataDir, dayStartShift, new Dictionary<string, object>(values));
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object context = null, bool reload = false) => current;

        /// <summary>Calls back with a new snapshot on each change, until the subscription is disposed; a failing callback is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { onChanged(s); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        public void Set(string key, object value)
        {
            var values = new Dictionary<string, object>(current.Values) { [key] = value };
            current = new Snapshot(current.DataDir(), current.Shift, values);
            Changed?.Invoke(current);
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private class Snapshot(string dataDir, TimeSpan shift, Dictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public Dictionary<string, object> Values => values;
            public TimeSpan Shift => shift;
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? (T)value : default;
            public string DataDir() => dataDir;
            public DayStartShift GetDayStartShift() => new DayStartShift(shift);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight the host's day starts.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift)
        {
            this.shift = shift;
        }

        public static explicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
        public static implicit operator DayStartShift(TimeSpan shift) => new(shift);
    }

    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The host's day numbers: day 0 is 0001-01-01, one a day.</summary>
        public static DateTime AsStartDateTime(this int localDate, TimeSpan dayStartShift)
        {
            return DateTime.MinValue.AddDays(localDate).Add(dayStartShift);
        }

        public static int AsLocalDate(this DateTime date)
        {
            return (int)(date.Date - DateTime.MinValue).TotalDays;
        }
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The day a local time belongs to when days start at the shift.</summary>
        public static DateTime AsStartDate(this DateTime localTime, DayStartShift dayStartShift)
        {
            return localTime.Subtract((TimeSpan)dayStartShift).Date;
        }

        public static DateTime GetShiftedTime(this DateTime date, TimeSpan dayStartShift)
        {
            return date.Add(dayStartShift);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        /// <summary>Raised with the exception of a work item that failed; the failure is also logged.</summary>
        public static event Action<Exception> WorkItemFailed;

        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                    WorkItemFailed?.Invoke(e);
                }
            });
        }
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int r, int g, int b) => (r << 16) | (g << 8) | b;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A random colour seeded by the key, so one key always gets the same colour.</summary>
        public static int GetRandomColor(string key)
        {
            var random = new Random(key.Aggregate(17, (hash, c) => hash * 31 + c));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class IOHelper
    {
        /// <summary>Retries an IO action that fails while another program holds the file.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new();
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public enum LogDestination
    {
        Application,
        Plugin
    }

    /// <summary>The host's log: here, standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class the host creates when it loads a plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a plug-in about itself: its name and its folders.</summary>
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec => spec;
        public string AssemblyDir => assemblyDir;
        public string ContentDir => contentDir;
    }
}

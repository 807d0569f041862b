// Stand-in for the host application's settings: named values, read through immutable snapshots;
// subscribers get each new snapshot after a change.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Reactive.Subjects;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDirectory { get; }

        T Get<T>(string name);
    }

    /// <summary>Observable: subscribers get each new snapshot after a change.</summary>
    public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
    {
        private readonly object _sync = new();
        private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
        private Snapshot _current;

        public GlobalAppSettings(string dataDirectory, IReadOnlyDictionary<string, string> values = null)
        {
            _current = new Snapshot(dataDirectory, (values ?? new Dictionary<string, string>()).ToImmutableDictionary());
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => _current;

        /// <summary>Sets (or, with null, removes) one value and tells the subscribers.</summary>
        public void Set(string name, string value)
        {
            Snapshot snapshot;
            lock (_sync)
            {
                var values = value == null ? _current.Values.Remove(name) : _current.Values.SetItem(name, value);
                if (values == _current.Values)
                    return;
                snapshot = _current = new Snapshot(_current.DataDirectory, values);
            }
            _changes.OnNext(snapshot);
        }

        public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            public Snapshot(string dataDirectory, ImmutableDictionary<string, string> values)
            {
                DataDirectory = dataDirectory;
                Values = values;
            }

            public string DataDirectory { get; }

            public ImmutableDictionary<string, string> Values { get; }

            public T Get<T>(string name)
            {
                if (!Values.TryGetValue(name, out var text))
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        /// <summary>Like Subscribe, but a failing subscriber is logged instead of breaking the others.</summary>
        public static IDisposable SafeSubscribe(this GlobalAppSettings settings, Action<IGlobalAppSettingsSnapshot> onChange) =>
            settings.Subscribe(snapshot =>
            {
                try
                {
                    onChange(snapshot);
                }
                catch (Exception ex)
                {
                    Logging.ApplicationLog.WriteError(ex);
                }
            });

        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.DataDirectory;
    }
}

// Stand-in for the host application's least-recently-used cache: entries expire after the timeout
// (counted from when they were set, or from the last read when decayOnAccess), and past maxSize the
// least recently used entry goes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly object _sync = new();
        private readonly Dictionary<TKey, (TValue Value, DateTime Touched, long Use)> _entries = new();
        private readonly int? _maxSize;
        private readonly TimeSpan? _cacheTimeout;
        private readonly bool _decayOnAccess;
        private long _use;

        public LruCache(int? maxSize, TimeSpan? cacheTimeout, bool decayOnAccess)
        {
            _maxSize = maxSize;
            _cacheTimeout = cacheTimeout;
            _decayOnAccess = decayOnAccess;
        }

        public TValue this[TKey key]
        {
            get => GetValueOrDefault(key);
            set
            {
                lock (_sync)
                {
                    _entries[key] = (value, DateTime.UtcNow, ++_use);
                    if (_maxSize != null && _entries.Count > _maxSize)
                        _entries.Remove(_entries.MinBy(e => e.Value.Use).Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_sync)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;
                if (_cacheTimeout != null && DateTime.UtcNow - entry.Touched > _cacheTimeout)
                {
                    _entries.Remove(key);
                    return default;
                }
                _entries[key] = (entry.Value, _decayOnAccess ? DateTime.UtcNow : entry.Touched, ++_use);
                return entry.Value;
            }
        }
    }
}

// Stand-in for the host program's cache, handed on to Microsoft.Extensions.Caching.Memory:
// an entry not used within the expiration drops out; a capacity of null sets no bound.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;

namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly MemoryCache _cache;
        private readonly MemoryCacheEntryOptions _entryOptions;

        public LruCache(int? capacity, TimeSpan expiration)
        {
            _cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = capacity });
            _entryOptions = new MemoryCacheEntryOptions { SlidingExpiration = expiration, Size = 1 };
        }

        public TValue this[TKey key]
        {
            set { _cache.Set(key, value, _entryOptions); }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            return _cache.Get<TValue>(key);
        }
    }

    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }
    }
}

// Stand-in for nopCommerce's Nop.Core.Caching: cache keys and an in-memory static cache.
using System.Collections.Concurrent;

namespace Nop.Core.Caching
{
    /// <summary>
    /// A cache key.
    /// </summary>
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>
        /// Minutes to keep the value.
        /// </summary>
        public int CacheTime { get; set; } = 60;
    }

    /// <summary>
    /// A cache shared by all requests.
    /// </summary>
    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

        Task SetAsync<T>(CacheKey key, T data);

        Task RemoveAsync(CacheKey cacheKey);

        Task RemoveByPrefixAsync(string prefix);
    }

    /// <summary>
    /// In-memory cache.
    /// </summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object value, DateTime expiresUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.expiresUtc > DateTime.UtcNow)
                return (T)item.value;

            var value = await acquire();
            if (value != null)
                await SetAsync(key, value);

            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
        {
            return Task.FromResult(_items.TryGetValue(key.Key, out var item) && item.expiresUtc > DateTime.UtcNow
                ? (T)item.value
                : defaultValue);
        }

        public Task SetAsync<T>(CacheKey key, T data)
        {
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey)
        {
            _items.TryRemove(cacheKey.Key, out _);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The prefix is matched exactly as given. nopCommerce's version also takes parameters that
        /// it formats into the prefix before matching, and this stub has no way to receive them.
        /// </summary>
        public Task RemoveByPrefixAsync(string prefix)
        {
            foreach (var key in _items.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);

            return Task.CompletedTask;
        }
    }
}

using System;
using System.Runtime.Caching;
using Mimerex.API.Setting;

namespace Mimerex.API.Utils
{
    /// <summary>
    /// Cached values: in the current tenant's cache (ProviderSetting.CacheProvider) when set, else in MemoryCache.Default.
    /// </summary>
    public static class CacheUtil
    {
        /// <summary>
        /// MemoryCache does not store null values, so each value is wrapped; a cached null can then
        /// be told apart from a missing key.
        /// </summary>
        private sealed class Entry<T>
        {
            public T Value;
        }

        /// <summary>
        /// The cached value of the key, or the factory's value, cached.
        /// </summary>
        /// <param name="absoluteExpirationSeconds">Seconds the value is kept; 0 for as long as the cache lives.</param>
        /// <param name="slidingExpirationSeconds">Seconds the value is kept after its last use; 0 for none; when set, it is used instead of the absolute expiration.</param>
        /// <param name="cacheNull">Whether a null value is cached too (else the factory runs again next time).</param>
        public static T GetOrCreateCachedItem<T>(string key, Func<T> factory, int absoluteExpirationSeconds = 0, int slidingExpirationSeconds = 0, bool cacheNull = false)
        {
            MemoryCache cache = ProviderSetting.CacheProvider?.GetCache() ?? MemoryCache.Default;
            // An entry stored under the same key for another T does not match and counts as
            // missing.
            if (cache.Get(key) is Entry<T> cached)
            {
                return cached.Value;
            }

            // The factory runs outside any lock, so concurrent callers may each run it.
            // AddOrGetExisting keeps the first stored entry, and all of them return that value.
            var entry = new Entry<T> { Value = factory() };
            if (entry.Value == null && !cacheNull)
            {
                return entry.Value;
            }

            var policy = new CacheItemPolicy();
            // A sliding expiration wins over an absolute one. With both at 0 or below, the default
            // policy never expires the entry.
            if (slidingExpirationSeconds > 0)
            {
                policy.SlidingExpiration = TimeSpan.FromSeconds(slidingExpirationSeconds);
            }
            else if (absoluteExpirationSeconds > 0)
            {
                policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(absoluteExpirationSeconds);
            }
            // When the key holds an entry of another T, the new value is returned without being
            // cached.
            return ((cache.AddOrGetExisting(key, entry, policy) as Entry<T>) ?? entry).Value;
        }
    }
}

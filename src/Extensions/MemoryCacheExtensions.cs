/*
 * Wraps IMemoryCache reads and writes so that an exception becomes a plain return value instead of
 * propagating.
 */
using Microsoft.Extensions.Caching.Memory;
using System;

namespace RallaTro.IO.Data.Extensions
{
    public static class MemoryCacheExtensions
    {
        public static bool TryGetValueSafe<TItem>(this IMemoryCache cache, object key, out TItem value)
        {
            try
            {
                return cache.TryGetValue(key, out value);
            }
            catch (Exception)
            {
                // A lookup that throws looks the same as a miss: the method returns false and sets
                // value to default.
                value = default(TItem);
                return false;
            }
        }

        public static TItem SetSafe<TItem>(
            this IMemoryCache cache, object key, TItem value, MemoryCacheEntryOptions options)
        {
            try
            {
                return cache.Set(key, value, options);
            }
            catch (Exception)
            {
                // On failure the default of TItem comes back. For an int, a failed write therefore
                // returns 0, the same as successfully storing 0.
                return default(TItem);
            }
        }
    }
}

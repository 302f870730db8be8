using System;
using System.Collections.Generic;

namespace Carbon.Core
{
    /// <summary>
    /// Lookups and times that the NAT query and the STUN protocol use.
    /// </summary>
    public static class QueryExtensions
    {
        /// <summary>
        /// Milliseconds from DateTime.MinValue to the given time.
        /// </summary>
        public static long GetElapsedMS(this DateTime time) => time.Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// The value under the key, or defaultValue when the key is absent.
        /// </summary>
        public static TValue GetDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
    }
}

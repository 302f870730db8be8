using System;

namespace Carbon.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// True when every bit of flags is set in value.
        /// </summary>
        public static bool Contains<T>(this T value, T flags) where T : struct, Enum => value.HasFlag(flags);
    }

    public static class TimeExtensions
    {
        public static TimeSpan ToMilliseconds(this float milliseconds) => TimeSpan.FromMilliseconds(milliseconds);
    }
}

namespace Carbon.Core.Collections
{
    /// <summary>
    /// Grows arrays with some slack, so that repeated small growth does not copy each time.
    /// </summary>
    public static class GreasedArray
    {
        /// <summary>
        /// Makes array hold at least size elements, keeping its content.
        /// </summary>
        public static void Resize<T>(ref T[] array, int size)
        {
            if (array != null && array.Length >= size)
                return;

            Array.Resize(ref array, Math.Max(size, (array?.Length ?? 0) * 2));
        }
    }
}

using System.Diagnostics;

namespace Carbon.Core
{
    /// <summary>
    /// The system's monotonic time.
    /// </summary>
    public static class Clock
    {
        private static readonly Stopwatch sStopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Milliseconds since the process first asked for the time.
        /// </summary>
        public static long SystemTimestampMilliseconds => sStopwatch.ElapsedMilliseconds;
    }
}

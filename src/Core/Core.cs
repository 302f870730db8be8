using System;

namespace Carbon.Core
{
    /// <summary>
    /// A source of time for the parts that are driven by updates.
    /// </summary>
    public interface IClock
    {
    }

    /// <summary>
    /// Something that is ticked regularly.
    /// </summary>
    public interface IUpdate
    {
    }

    /// <summary>
    /// Home of the debugging helpers.
    /// </summary>
    public static class Debug
    {
    }

    /// <summary>
    /// Error reporting.
    /// </summary>
    public static class CarbonDebug
    {
        public static void Error(string format, params object[] args) => Log.Write("ERROR: " + string.Format(format, args) + "\n");
        public static void DisplayError(string format, params object[] args) => Error(format, args);
    }

    /// <summary>
    /// Writes log text to the standard error stream.
    /// </summary>
    public static class Log
    {
        public static void Write(string text) => Console.Error.Write(text);
    }
}

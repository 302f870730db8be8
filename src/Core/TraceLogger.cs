using System;
using System.Collections.Generic;

namespace Carbon.Core
{
    /// <summary>
    /// A named trace log written through System.Diagnostics.Trace (its listeners decide where the
    /// text goes). Probe output is written only for the probes added to the log; errors and failed
    /// assertions are always written.
    /// </summary>
    public sealed class TraceLogger
    {
        public const string kAppRoot = "App";
        public const string kNetwork = "Network";
        public const string kNetGeneral = "General";

        /// <summary>
        /// Trace points that a log can switch on one by one.
        /// </summary>
        public enum Probe
        {
            Debug1,
            Debug2,
        }

        /// <summary>
        /// Assertions at the Debug1 trace level.
        /// </summary>
        public sealed class ProbeAsserter
        {
            public void Assert(bool condition, string message = null) => TraceLogger.Assert(condition, message);
        }

        public static readonly ProbeAsserter Debug1 = new ProbeAsserter();

        private readonly HashSet<Probe> mProbes = new HashSet<Probe>();

        private TraceLogger(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// A log named by its path, e.g. App.Network.General.
        /// </summary>
        public static TraceLogger Factory(params string[] path) => new TraceLogger(string.Join(".", path));

        public static TraceLogger CreateLog(string name) => new TraceLogger(name);

        /// <summary>
        /// Indents the trace output until the scope is disposed.
        /// </summary>
        public static IDisposable GetScope()
        {
            System.Diagnostics.Trace.Indent();
            return new Scope();
        }

        public static void Assert(bool condition, string message = null)
        {
            if (!condition)
                System.Diagnostics.Trace.TraceError("Assertion failed: " + (message ?? "(no message)"));
        }

        public static void TraceEvent(string text) => System.Diagnostics.Trace.WriteLine(text);

        public void AddProbe(Probe probe) => mProbes.Add(probe);

        public void OutProbe(Probe probe, string format, params object[] args)
        {
            if (mProbes.Contains(probe))
                System.Diagnostics.Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args), Name);
        }

        public void Error(string text) => System.Diagnostics.Trace.TraceError(Name + ": " + text);

        private sealed class Scope : IDisposable
        {
            public void Dispose() => System.Diagnostics.Trace.Unindent();
        }
    }
}

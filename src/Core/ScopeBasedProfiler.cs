using System;

namespace Carbon.Core.Utility.Profiler
{
    /// <summary>
    /// Reports profiling scopes to the attached hooks; each scope is filed under a category and
    /// reported as "Category.Name" when it is entered and when it is left.
    /// </summary>
    public sealed class ScopeBasedProfiler<TCategory>
    {
        public Action<string> OnScopeEnter;
        public Action<string> OnScopeLeave;

        /// <summary>
        /// One profiled scope: entered when built, left when disposed.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            private readonly ScopeBasedProfiler<TCategory> mProfiler;
            private readonly string mName;

            public Scope(ScopeBasedProfiler<TCategory> profiler, TCategory category, string scopeName)
            {
                mProfiler = profiler;
                mName = category + "." + scopeName;
                mProfiler.OnScopeEnter?.Invoke(mName);
            }

            public void Dispose() => mProfiler.OnScopeLeave?.Invoke(mName);
        }
    }
}

using System;

namespace Carbon.Core.Extensibility
{
    /// <summary>
    /// Thrown when something is asked to be built and no builder is registered for it.
    /// </summary>
    public sealed class BuilderMissingException : Exception
    {
        public BuilderMissingException(string message) : base(message) { }
    }
}

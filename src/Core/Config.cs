/*
 * Typed settings whose value is the first entry of the defaults array given at construction; the
 * params constructors take those defaults as a list.
 */
namespace Carbon.Core
{
    /// <summary>
    /// A named setting; its value is the first of its declared defaults.
    /// </summary>
    public abstract class ConfigVar<T>
    {
        protected ConfigVar(string name, T[] defaultValues)
        {
            DefaultValues = defaultValues;
        }

        public T[] DefaultValues { get; }

        /// <summary>
        /// An empty defaults list, as in new ConfigIntVar("x"), makes this throw
        /// IndexOutOfRangeException.
        /// </summary>
        public T Value => DefaultValues[0];
    }

    public sealed class ConfigStringVar : ConfigVar<string>
    {
        public ConfigStringVar(string name, params string[] defaultValues) : base(name, defaultValues) { }
    }

    public sealed class ConfigIntVar : ConfigVar<int>
    {
        public ConfigIntVar(string name, params int[] defaultValues) : base(name, defaultValues) { }
    }

    public sealed class ConfigBoolVar : ConfigVar<bool>
    {
        public ConfigBoolVar(string name, params bool[] defaultValues) : base(name, defaultValues) { }
    }
}

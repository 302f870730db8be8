using System;

namespace Carbon.Core
{
    /// <summary>
    /// A named setting, read from the environment variable CARBON_ plus its upper-case name;
    /// the first default applies when it is not set.
    /// </summary>
    public abstract class ConfigVar<T>
    {
        protected ConfigVar(string name, T[] defaultValues)
        {
            Name = name;
            DefaultValues = defaultValues;
        }

        public string Name { get; }
        public T[] DefaultValues { get; }

        public T Value
        {
            get
            {
                var text = Environment.GetEnvironmentVariable("CARBON_" + Name.ToUpperInvariant());
                return text == null ? DefaultValues[0] : Parse(text);
            }
        }

        protected abstract T Parse(string text);
    }

    public sealed class ConfigStringVar : ConfigVar<string>
    {
        public ConfigStringVar(string name, params string[] defaultValues) : base(name, defaultValues) { }
        protected override string Parse(string text) => text;
    }

    public sealed class ConfigIntVar : ConfigVar<int>
    {
        public ConfigIntVar(string name, params int[] defaultValues) : base(name, defaultValues) { }
        protected override int Parse(string text) => int.Parse(text);
    }

    public sealed class ConfigBoolVar : ConfigVar<bool>
    {
        public ConfigBoolVar(string name, params bool[] defaultValues) : base(name, defaultValues) { }
        protected override bool Parse(string text) => bool.Parse(text);
    }
}

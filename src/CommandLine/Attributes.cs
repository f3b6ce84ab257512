using System;

namespace Modest.CommandLine
{
    /// <summary>
    /// Marks a property as a command-line option "--name"; a null name marks the parameter that
    /// takes the remaining arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        private readonly string name;
        private string shortcut;
        private string placeholder;
        private bool allowMultipleValues;

        public ParameterAttribute(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public string Shortcut
        {
            get { return shortcut; }
            set { shortcut = value; }
        }

        public string Placeholder
        {
            get { return placeholder; }
            set { placeholder = value; }
        }

        public bool AllowMultipleValues
        {
            get { return allowMultipleValues; }
            set { allowMultipleValues = value; }
        }
    }

    /// <summary>
    /// Marks a Guid option whose value is the name of an input toolchain or a Guid.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputToolchainAttribute : Attribute
    {
    }
}

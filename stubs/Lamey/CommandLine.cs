// Part of the small working replacement for the Lamey command-line library (see SettingsBase.cs).
using System;

namespace Lamey.Tools.CommandLine
{
    public enum UnconsumedArgumentMode
    {
        /// <summary>
        /// An argument that matches no switch is an error.
        /// </summary>
        Error,

        /// <summary>
        /// An argument that matches no switch is kept in GlobalUnconsumedArguments.
        /// </summary>
        AssignedToGlobalUnconsumedArguments
    }

    public class ParserInfo
    {
        /// <summary>
        /// A new instance with the default rules, so changing it changes no other parser.
        /// </summary>
        public static ParserInfo Default
        {
            get { return new ParserInfo(); }
        }

        /// <summary>
        /// Whether a switch's value may start with '-' or '/'.
        /// </summary>
        public bool AllowSwitchCharsInArguments { get; set; }

        public UnconsumedArgumentMode UnconsumedArgumentMode { get; set; }
    }

    /// <summary>
    /// Names a switch that sets the property: a flag sets a Boolean property true, an alternate
    /// name sets the property to its value, and any other switch takes the next argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class SwitchAttribute : Attribute
    {
        public SwitchAttribute(string name, bool isFlag = false, object argumentIsAlternateNameFor = null)
        {
            this.Name = name;
            this.IsFlag = isFlag;
            this.ArgumentIsAlternateNameFor = argumentIsAlternateNameFor;
        }

        public string Name { get; private set; }
        public bool IsFlag { get; private set; }
        public object ArgumentIsAlternateNameFor { get; private set; }
    }

    /// <summary>
    /// Marks a bool M(string) method that is called with the named switch's argument; false means
    /// an invalid argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ValidateArgumentAttribute : Attribute
    {
        public ValidateArgumentAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}

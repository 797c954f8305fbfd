// A small working replacement for the Lamey command-line library, which no registry serves: only
// the members that the bootstrapper's Settings uses, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Lamey.Tools.CommandLine;

namespace Lamey
{
    /// <summary>
    /// Settings whose public properties are set from command-line switches.
    /// </summary>
    public abstract class SettingsBase<T> where T : SettingsBase<T>, new()
    {
        /// <summary>
        /// The arguments that matched no switch, when the parser keeps them.
        /// </summary>
        public string[] GlobalUnconsumedArguments { get; set; }

        /// <summary>
        /// Makes a T and sets its properties from the switches. A switch is -name or /name, any
        /// case; a switch that takes a value takes the next argument. An exception from a setter
        /// or a validation method comes out as it is.
        /// </summary>
        public static T FromCommandLine(ParserInfo info, string[] args)
        {
            T settings = new T();
            var unconsumed = new List<string>();

            for (int index = 0; index < args.Length; index++)
            {
                string arg = args[index];
                PropertyInfo property = null;
                SwitchAttribute attribute = null;

                if (IsSwitch(arg))
                {
                    string name = arg.Substring(1);

                    foreach (PropertyInfo candidate in typeof(T).GetProperties())
                    {
                        attribute = candidate.GetCustomAttributes<SwitchAttribute>().FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (attribute != null)
                        {
                            property = candidate;
                            break;
                        }
                    }
                }

                if (property == null)
                {
                    if (info.UnconsumedArgumentMode != UnconsumedArgumentMode.AssignedToGlobalUnconsumedArguments)
                    {
                        throw new ArgumentException("Unknown argument: " + arg);
                    }

                    unconsumed.Add(arg);
                }
                else if (attribute.IsFlag)
                {
                    Invoke(() => property.SetValue(settings, true));
                }
                else if (attribute.ArgumentIsAlternateNameFor != null)
                {
                    Invoke(() => property.SetValue(settings, attribute.ArgumentIsAlternateNameFor));
                }
                else
                {
                    if (index + 1 >= args.Length || (IsSwitch(args[index + 1]) && !info.AllowSwitchCharsInArguments))
                    {
                        throw new ArgumentException("Missing argument for switch: " + arg);
                    }

                    string value = args[++index];

                    foreach (MethodInfo method in typeof(T).GetMethods().Where(method =>
                        method.GetCustomAttributes<ValidateArgumentAttribute>().Any(a => a.Name.Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))))
                    {
                        if (!(bool)Invoke(() => method.Invoke(settings, new object[] { value })))
                        {
                            throw new ArgumentException(string.Format("Invalid argument for switch {0}: {1}", arg, value));
                        }
                    }

                    Invoke(() => property.SetValue(settings, value));
                }
            }

            settings.GlobalUnconsumedArguments = unconsumed.ToArray();
            return settings;
        }

        private static bool IsSwitch(string arg)
        {
            return arg.Length > 1 && (arg[0] == '-' || arg[0] == '/');
        }

        /// <summary>
        /// Runs a reflection call and throws what the called member threw, not its wrapper.
        /// </summary>
        private static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static void Invoke(Action call)
        {
            Invoke(() => { call(); return null; });
        }
    }
}

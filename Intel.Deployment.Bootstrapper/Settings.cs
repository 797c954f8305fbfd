/*
 * Builds one settings object for the bootstrapper from its command line, then checks it and fills
 * in derived values. The first read of Current parses the bootstrapper's arguments with the switch
 * attributes declared here. WithRulesApplied then validates the launch action, display and restart
 * options and rejects two forbidden switches. It next fills RunMode from the launch action when no
 * mode switch was given, rejects modes that are not allowed, and sets DetectionRequired. The
 * culture is stored in the current thread's UI culture, not in a field, and ToMsiPropertyString
 * turns two of the options into a semicolon-separated string.
 */
using Lamey;
using Lamey.Tools.CommandLine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    // ============================================================================

    public partial class Settings : SettingsBase<Settings>
    {
        /// <summary>
        /// Code given to every Win32Exception thrown for a rejected command line, so all of those
        /// failures report the same error.
        /// </summary>
        internal const int ErrorInvalidCommandLine = 1639;

        /// <summary>
        /// Stays null until a mode switch, an extract validator or PopulateRunMode sets it, which
        /// is how the code tells "given" from "defaulted".
        /// </summary>
        private RunMode? _RunMode;

        public Settings()
        {
            // Starts as an empty array rather than null, so code reading leftover arguments can
            // enumerate it even when the parser assigns nothing.
            GlobalUnconsumedArguments = new string[0];
            // This assignment changes nothing, because the Culture setter ignores a value equal to
            // the thread's current UI culture.
            Culture = CultureInfo.CurrentUICulture;
            ForceDowngrade = false;
            Overall = false;
        }

        #region Singleton Access
        private static Settings _Current;
        public static Settings Current
        {
            get
            {
                // The first read parses and validates, and later reads return the same instance.
                // If parsing or a rule throws, _Current stays null, so the next read parses again
                // and throws again.
                if (_Current == null)
                {
                    ParserInfo Info = ParserInfo.Default;
                    // Allows switch characters inside argument values and sends unmatched
                    // arguments to GlobalUnconsumedArguments instead of failing the parse.
                    Info.AllowSwitchCharsInArguments = true;
                    Info.UnconsumedArgumentMode = UnconsumedArgumentMode.AssignedToGlobalUnconsumedArguments;

                    // Parsing uses the argument list held by the bootstrapper Command, while
                    // VerifyUnsupportedArgs checks the raw process arguments.
                    string[] commandLineArgs = BootstrapperApp.Current.Command.GetCommandLineArgs();
                    _Current = FromCommandLine(Info, commandLineArgs).WithRulesApplied();
                }
                return _Current;
            }
        }
        #endregion

        #region Lang/Culture Stuff

        /// <summary>
        /// There is no backing field: reads and writes go to Thread.CurrentThread.CurrentUICulture,
        /// so the LCID switch changes the UI culture of the thread that does the parsing.
        /// </summary>
        public CultureInfo Culture
        {
            get
            {
                return Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                // If the culture already matches, then do nothing.
                if (value != Thread.CurrentThread.CurrentUICulture)
                {
                    Thread.CurrentThread.CurrentUICulture = value;
                }
            }
        }
        #endregion

        public string ExtractFolder { get; set; }

        public Boolean DetectionRequired { get; set; }

        /// <summary>
        /// Built on first use and maps the five launch actions that VerifyLaunchAction accepts.
        /// Because that check runs before PopulateRunMode, the lookup there always finds its key.
        /// </summary>
        public static Dictionary<LaunchAction, RunMode> RunModeDictionary
        {
            get
            {
                if (_RunModeDictionary == null)
                {
                    _RunModeDictionary = new Dictionary<LaunchAction, RunMode>();
                    _RunModeDictionary.Add(LaunchAction.Install, RunMode.Install);
                    _RunModeDictionary.Add(LaunchAction.Uninstall, RunMode.Uninstall);
                    _RunModeDictionary.Add(LaunchAction.Modify, RunMode.Modify);
                    _RunModeDictionary.Add(LaunchAction.Repair, RunMode.Repair);
                    _RunModeDictionary.Add(LaunchAction.Help, RunMode.Help);
                }
                return _RunModeDictionary;
            }
        }
        private static Dictionary<LaunchAction, RunMode> _RunModeDictionary = null;

        // Some things are only available through the bootstrapper command object itself.
        protected Command Command
        {
            get
            {
                return BootstrapperApp.Current.Command;
            }
        }

        // The bootstrapper engine object provides some functions related to the user experience.
        // It's not clear if this will be needed, but it has been provided here for the sake of completing the API.
        protected Engine Engine
        {
            get
            {
                return BootstrapperApp.Current.Engine;
            }
        }

        // These are not strictly necessary, but it makes the code more succinct
        private LaunchAction Action { get { return Command.Action; } }
        /// <summary>
        /// Display and Restart are read from the Command on every access, not copied into this
        /// object.
        /// </summary>
        public Display Display { get { return Command.Display; } }
        public Restart Restart { get { return Command.Restart; } }

        #region Switches/Parameters parsed from the command-line:
        // Most of the switches are read from the "Command" object, including:
        // Action - wixstdba.exe supports: Unknown, Help, Install, Uninstall, Modify, or Repair
        // Display - wixstdba.exe supports: Embedded, Full, None, or Passive
        // Restart - wixstdba.exe supports: Unknown, Never, Always, or Automatic
        #endregion Switches/Parameters/Data from the command line.

        #region Additional switches/parameters accepted that are not natively supported by wixstdba.
        private static String[] asdf = new String[] { "?", "" };
        /// <summary>
        /// Each switch stands for the RunMode value named beside it, so -u and -x both select
        /// Uninstall. Giving two different modes, such as -i -u, makes the setter throw.
        /// </summary>
        [Switch("i", argumentIsAlternateNameFor: RunMode.Install), Switch("ver", argumentIsAlternateNameFor: RunMode.DisplayVersion), Switch("r", argumentIsAlternateNameFor: RunMode.Repair), Switch("install", argumentIsAlternateNameFor: RunMode.Install), Switch("u", argumentIsAlternateNameFor: RunMode.Uninstall), Switch("noinstall", argumentIsAlternateNameFor: RunMode.NoInstall), Switch("x", argumentIsAlternateNameFor: RunMode.Uninstall), Switch("m", argumentIsAlternateNameFor: RunMode.Modify) ]
        public RunMode RunMode
        {
            get
            {
                // Reading an unset mode gives Install. PopulateRunMode tests _RunMode directly, so
                // this default does not stop the launch action from choosing the mode.
                if (!_RunMode.HasValue)
                {
                    return RunMode.Install;
                }
                return _RunMode.Value;
            }
            set
            {
                // Don't override a value provided via the command line args.
                if (_RunMode.HasValue && _RunMode.Value != value)
                {
                    throw new Win32Exception(ErrorInvalidCommandLine);
                }
                _RunMode = value;
            }
        }

        /// <summary>
        /// One path setting with four switch names. The extract and extractmup forms also run the
        /// validators below, which switch RunMode.
        /// </summary>
        [Switch("p"), Switch("extractmup"), Switch("path"), Switch("extract")]
        public string TargetPath { get; set; }

        /// <summary>
        /// Runs for the extract switch and sets the mode to Extract. If another mode was already
        /// chosen, the RunMode setter throws instead of returning.
        /// </summary>
        [ValidateArgument("extract")]
        public bool ValidateExtractLocation(string targetLocation)
        {
            RunMode = RunMode.Extract;
            return true;
        }

        [ValidateArgument("extractmup")]
        public bool ValidateExtractMupLocation(string targetLocation)
        {
            RunMode = RunMode.ExtractMup;
            return true;
        }

        // LCID can be in hexidecimal format, in which case it must not contain leading 0x or trailing 'h' (MASM style)
        [Switch("lang"), Switch("lcid")]
        public string LCID
        {
            set
            {
                // This turns into a scary double-try() here to first interpret it as a hexidecimal.
                // Ideally, it should use some kind of try-type behavior, but returning booleans is just so ugly...
                try
                {
                    try
                    {
                        // The value is tried as hex first: "409" becomes 0x409, which is 1033, and
                        // is looked up as a culture ID. "1033" is read as 0x1033, which is 4147,
                        // not as decimal 1033.
                        int LangID = Convert.ToInt32(value, 16);
                        Culture = CultureInfo.GetCultureInfo(LangID);
                    }
                    catch
                    {
                        // Anything that fails as hex or has no culture ID, such as "en-US", is
                        // looked up by culture name.
                        Culture = CultureInfo.GetCultureInfo(value);
                    }
                }
                catch (Exception ex)
                {
                    // When both lookups fail, the error is reported as one ArgumentException that
                    // carries the bad value and the inner failure.
                    throw new ArgumentException("Invalid language identifier: " + value, ex);
                }
            }
        }

        /// <summary>
        /// When specified, this allows the detection of already-installed prerequisites to be bypassed, and reinstalls all packages regardless.
        /// </summary>
        [Switch("downgrade", true)]
        public Boolean ForceDowngrade { get; set; }

        /// <summary>
        /// Adds "overall" to the string built by ToMsiPropertyString.
        /// </summary>
        [Switch("overall", true)]
        public Boolean Overall { get; set; }

        #endregion Additional switches/parameters not natively supported by wixstdba.


        /// <summary>
        /// The order matters. VerifyLaunchAction must come before PopulateRunMode so that the
        /// dictionary lookup succeeds. PopulateRunMode must come before VerifyRunMode so that a
        /// mode taken from the action is checked too. DetectionRequired is set last, from the final
        /// mode.
        /// </summary>
        private Settings WithRulesApplied()
        {
            // Verify().
            VerifyLaunchAction();
            VerifyDisplay();
            VerifyRestart();
            VerifyUnsupportedArgs();

            // PostParse().
            PopulateRunMode();

            // PreRun().
            VerifyRunMode();
            ApplyDetectionRequiredRules();

            // Now we return it to its initial instance setter...
            return this;
        }

        private void PopulateRunMode()
        {
            if (!_RunMode.HasValue)
            {
                // For example, with no mode switch and the launch action Uninstall, the mode
                // becomes Uninstall.
                RunMode = RunModeDictionary[this.Action];
            }
        }

        private void VerifyRunMode()
        {
            // Install, Help, NoInstall, Extract and ExtractMup pass. Uninstall passes only when
            // Display is at or below Embedded in the Display enum's order. Modify, Repair and
            // DisplayVersion always throw.
            switch (RunMode)
            {
                default:
                    break;
                case RunMode.Uninstall:
                    if (Display > Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Embedded) { throw new Exception("Uninstall not allowed."); }
                    break;
                case RunMode.Modify:
                    throw new Exception("Modify not allowed.");
                case RunMode.Repair:
                    throw new Exception("Repair not allowed.");
                case RunMode.DisplayVersion:
                    throw new NotImplementedException("DisplayVersion functionality is not yet implemented.");
                case RunMode.Extract:
                case RunMode.ExtractMup:
                    break;
            }
        }


        private void ApplyDetectionRequiredRules()
        {
            // Depends on the order of RunMode: only Uninstall and the modes after it need
            // detection, so reordering the enum changes this result.
            DetectionRequired = RunMode >= RunMode.Uninstall;
        }

        // ======================================================================

        private void VerifyLaunchAction()
        {
            // Unknown, and any action not in the five cases listed, is rejected as an invalid
            // command line.
            switch (Action)
            {
                case LaunchAction.Help:
                case LaunchAction.Install:
                case LaunchAction.Uninstall:
                case LaunchAction.Modify:
                case LaunchAction.Repair:
                    break;
                default:
                    throw new Win32Exception(ErrorInvalidCommandLine);
            }
        }

        private void VerifyDisplay()
        {
            // Any display value besides the four listed is rejected.
            switch (Display)
            {
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Embedded:
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full:
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive:
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.None:
                    break;
                default:
                    throw new Win32Exception(ErrorInvalidCommandLine);
            }
        }

        private void VerifyRestart()
        {
            // Never and Automatic are accepted with any display and are only logged when the
            // display is Full. Prompt is accepted only with a Full display. Every other value,
            // including Always, throws.
            switch (Restart)
            {
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Restart.Never:
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Restart.Automatic:
                    if (Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                    {
                        Log.Current.WriteLine("Display is interactive, restart ignore: " + Restart);
                        return;
                    }
                    break;
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Restart.Prompt:
                    if (Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                    {
                        throw new Win32Exception(ErrorInvalidCommandLine);
                    }
                    break;
                default:
                    throw new Win32Exception(ErrorInvalidCommandLine);
            }
        }

        private void VerifyUnsupportedArgs()
        {
            // Checks the raw process arguments, not the parsed ones.
            var args = Environment.GetCommandLineArgs();

            // The pattern is anchored and case-sensitive, so only an exact "-package", "/package",
            // "-update" or "/update" matches. "-Package" and "/update:x" pass.
            var switchPattern = "^(-|/){0}$";

            var packagePattern = string.Format(switchPattern, "package");
            var updatePattern = string.Format(switchPattern, "update");

            if (args.Any(arg => Regex.IsMatch(arg, packagePattern)) || args.Any(arg => Regex.IsMatch(arg, updatePattern)))
            {
                throw new Win32Exception(ErrorInvalidCommandLine);
            }
        }


        #region MSI Property Passing
        /// <summary>
        /// With Overall set and TargetPath "C:\out" the result is "overall;path:C:\out". When
        /// neither is set it returns an empty string. A TargetPath that is only whitespace is left
        /// out.
        /// </summary>
        public string ToMsiPropertyString()
        {
            var options = new List<String>();

            if (this.Overall)
            {
                options.Add("overall");
            }

            if (!(String.IsNullOrWhiteSpace(this.TargetPath)))
            {
                options.Add(String.Format("path:{0}", this.TargetPath));
            }

            return String.Join(";", options.ToArray());
        }
        #endregion

    }
}

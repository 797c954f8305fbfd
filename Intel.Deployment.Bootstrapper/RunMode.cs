using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// The run modes a setup session can be started in, from showing help or version to a full
    /// install.
    /// </summary>
    public enum RunMode
    {
        NoInstall,
        Help,
        DisplayVersion,
        Extract,
        ExtractMup,
        Uninstall,
        Repair,
        Modify,
        Install
    }

    public static class RunModeExtensions
    {
        /// <summary>
        /// The inverse of Settings.RunModeDictionary; a mode that it lacks throws
        /// InvalidOperationException.
        /// </summary>
        public static LaunchAction ToLaunchAction(this RunMode runMode)
        {
            return Settings.RunModeDictionary.First(pair => pair.Value == runMode).Key;
        }
    }
}

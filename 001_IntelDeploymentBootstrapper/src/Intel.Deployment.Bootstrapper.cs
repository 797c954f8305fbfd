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
}

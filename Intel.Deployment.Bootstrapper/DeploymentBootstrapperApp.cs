using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(Intel.Deployment.Bootstrapper.DeploymentBootstrapperApp))]

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// The bootstrapper application that Burn's managed host creates.
    /// </summary>
    public class DeploymentBootstrapperApp : BootstrapperApp
    {
    }
}

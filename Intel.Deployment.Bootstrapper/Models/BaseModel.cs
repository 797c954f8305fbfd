/*
 * Gives each model the Burn engine, read from the current application on every access.
 */
namespace Intel.Deployment.Bootstrapper.Models
{
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    abstract class BaseModel
    {
        // Properties

        protected Engine Engine
        {
            get { return BootstrapperApp.Current.Engine; }
        }
    }
}

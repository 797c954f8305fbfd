namespace Intel.Deployment.Bootstrapper.Models
{
    using System;
    using System.Linq;
    using Intel.Deployment.Bootstrapper.Properties;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    class PlanModel : BaseModel
    {
        // Events

        public event PlanCompleteEvent PlanComplete;

        // Constructors

        public PlanModel()
        {
            // Handlers are attached to the application-wide engine events when the model is built,
            // and nothing here detaches them.
            BootstrapperApp.Current.PlanPackageBegin += this.OnPlanPackageBegin;
            BootstrapperApp.Current.PlanRelatedBundle += this.OnPlanRelatedBundle;
            BootstrapperApp.Current.PlanComplete += this.OnPlanComplete;
        }

        public bool PlanAttempted { get; set; }

        public LaunchAction PlannedAction { get; set; }

        // Actions

        public void Plan(LaunchAction action)
        {
            this.PlanAttempted = true;
            this.PlannedAction = action;
            this.Engine.Plan(this.PlannedAction);
        }

        // Event handlers

        private void OnPlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // Skip .NET. We know it's installed because prereqs passed.
            if (this.Engine.StringVariables.Contains("MbaNetfxPackageId") &&
                e.PackageId.Equals(this.Engine.StringVariables["MbaNetfxPackageId"], StringComparison.Ordinal))
            {
                // RequestState.None keeps this package out of the plan's install and remove
                // actions.
                e.State = RequestState.None;
            }
        }

        private void OnPlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            // Only related bundles that the engine left untouched are considered. Their ids are
            // compared with the forced-removal list, ignoring case, and a match is planned for
            // removal.
            if (e.State == RequestState.None)
            {
                // If we find a related bundle marked as Uninstallable, that means IIF is
                // newer than the product being installed. Make sure it's in the list to 
                // uninstall then let it through. The downgrade code will eventually kick in.
                if (DetectModel.BundlesToForceRemoval.Any((id) => id.Equals(e.BundleId, StringComparison.InvariantCultureIgnoreCase)))
                {
                    Log.Current.WriteLine("Planning related bundle for uninstall. BundleId: '{0}' State: '{1}' Result: '{2}'", e.BundleId, e.State, e.Result);
                    e.State = RequestState.Absent;
                }
            }
        }

        private void OnPlanComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs e)
        {
            var handler = this.PlanComplete;
            if (handler != null)
            {
                // The Burn status is passed through as the error code, so a negative status makes
                // Success false.
                var eventArgs = new SuccessEventArgs(e.Status);
                handler(this, eventArgs);
            }
        }
    }
}

/*
 * Starts Burn's detect phase and turns two of the engine's callbacks into model events. Each
 * related bundle that the engine reports as a downgrade is logged, its id appended to a static
 * list, and DowngradeDetected raised; the end of detection is raised as DetectComplete, carrying
 * the engine's status.
 */
namespace Intel.Deployment.Bootstrapper.Models
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    class DetectModel : BaseModel
    {
        // Events

        public event EventHandler DowngradeDetected;
        public event DetectCompleteEvent DetectComplete;

        // Fields

        /// <summary>
        /// The ids of the newer related bundles, which PlanModel plans for removal.
        /// </summary>
        public static List<string> BundlesToForceRemoval = new List<string>();

        // Constructors

        public DetectModel()
        {
            // The handlers see only callbacks raised after they are attached, so the model must
            // exist before DetectState asks the engine to detect.
            BootstrapperApp.Current.DetectRelatedBundle += this.OnDetectRelatedBundle;
            BootstrapperApp.Current.DetectComplete += this.OnDetectComplete;
        }

        // Actions

        public void DetectState()
        {
            this.Engine.Detect();
        }

        // Event handlers

        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Related bundles with any other operation are ignored.
            if (e.Operation == RelatedOperation.Downgrade)
            {
                Log.Current.WriteLine("Downgrade detected. BundleId: '{0}' Version: '{1}'", e.ProductCode, e.Version);
                // The list is static and ids are appended without a check, so every DetectModel
                // adds to the same list and a bundle reported twice appears twice.
                BundlesToForceRemoval.Add(e.ProductCode);

                // Copying the handler first means a subscriber removed between the check and the
                // call cannot cause a null call.
                var handler = this.DowngradeDetected;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            var handler = this.DetectComplete;
            if (handler != null)
            {
                handler(this, new SuccessEventArgs(e.Status));
            }
        }
    }
}

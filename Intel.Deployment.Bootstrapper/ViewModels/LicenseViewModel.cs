/*
 * Backs the license page: it sets the banner subtitle and creates its view. The license text is
 * read from resources on every access.
 */
using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class LicenseViewModel : BaseViewModel
    {
        #region Member Vars/Props

        // -- ILicenseViewModel ---------------------------

        public string LicenseFileContents
        {
            get
            {
                // Read anew on each get, so the text follows the resource culture in effect when
                // it is read.
                return Resources.LicenseFileContents;
            }
        }
        #endregion
        #region Ctor

        // ----------------------------------------------
        public LicenseViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
            BannerSubtitle = Resources.LicenseView_BannerSubtitle;
            View = new LicenseView(this);
        }
        #endregion

    }
}

/*
 * Sets up the detect progress page: its banner subtitle comes from resources and its view is
 * created with this view model.
 */
using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class DetectProgressViewModel : ProgressViewModel
    {
        public DetectProgressViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.DetectProgressView_BannerSubtitle;
            View = new DetectProgressView(this);
        }
    }
}

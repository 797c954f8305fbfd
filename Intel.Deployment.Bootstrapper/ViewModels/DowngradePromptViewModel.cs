/*
 * Sets up the downgrade prompt page: its banner subtitle comes from resources and its view is
 * created with this view model.
 */
using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class DowngradePromptViewModel : BaseViewModel
    {
        public DowngradePromptViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.DowngradePromptView_BannerSubtitle;
            View = new DowngradePromptView(this);
        }
    }
}

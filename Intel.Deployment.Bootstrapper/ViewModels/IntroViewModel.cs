/*
 * Backs the introduction page: it sets the banner subtitle from resources and creates its view,
 * passing itself to that view.
 */
using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class IntroViewModel : BaseViewModel
    {
        public IntroViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.IntroView_BannerSubtitle;
            View = new IntroView(this);
        }
    }
}

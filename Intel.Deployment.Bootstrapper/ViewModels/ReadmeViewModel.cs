/*
 * Backs the readme page: the constructor sets the banner subtitle from resources and builds its
 * view, and ReadmeFileContents exposes the readme text from resources for binding.
 */
using System.Windows;

using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ReadmeViewModel : BaseViewModel
    {
        public string ReadmeFileContents {
            get {
                return Properties.Resources.ReadmeFileContents;
            }
        }

        public ReadmeViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
            BannerSubtitle = Properties.Resources.ReadmeView_BannerSubtitle;
            View = new ReadmeView(this);


        }


    }
}

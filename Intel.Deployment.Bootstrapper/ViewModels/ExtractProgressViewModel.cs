/*
 * Shows extraction progress: it takes the shared progress subtitle, creates its view, and copies
 * each overall percentage that the main view model's ExtractModel reports into Progress.
 */
using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ExtractProgressViewModel : ProgressViewModel
    {
        public ExtractProgressViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.ProgressView_BannerSubtitle;
            View = new ExtractProgressView(this);

            MainViewModel.ExtractModel.Progress += (sender, e) => Progress = e.OverallPercentage;
        }
    }
}

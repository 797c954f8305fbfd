using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ApplyProgressViewModel : ProgressViewModel
    {
        public ApplyProgressViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.ProgressView_BannerSubtitle;
            View = new ApplyProgressView(this);

            BootstrapperApp.Current.Progress += this.OnProgress;
        }

        /// <summary>
        /// Answering Cancel is how the apply page's cancel stops an apply.
        /// </summary>
        private void OnProgress(object sender, ProgressEventArgs e)
        {
            lock (ProgressMutex)
            {
                Progress = e.OverallPercentage;
                e.Result = MainViewModel.Canceled ? Result.Cancel : Result.Ok;
            }
        }
    }
}

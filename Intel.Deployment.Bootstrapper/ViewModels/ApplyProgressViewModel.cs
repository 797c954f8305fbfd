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
        /// Answering Cancel is how the apply page's cancel stops an apply. Progress is set outside
        /// the lock: it waits for the view's thread, which may be waiting for the lock.
        /// </summary>
        private void OnProgress(object sender, ProgressEventArgs e)
        {
            Progress = e.OverallPercentage;

            lock (ProgressMutex)
            {
                e.Result = MainViewModel.Canceled ? Result.Cancel : Result.Ok;
            }
        }
    }
}

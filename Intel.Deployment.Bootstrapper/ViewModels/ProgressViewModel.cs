using System;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public abstract class ProgressViewModel : BaseViewModel
    {
        double _Progress;

        public ProgressViewModel(MainViewModel mainViewModel) : base(mainViewModel) { }

        /// <summary>
        /// Gets the progress lock object of the main view model.
        /// </summary>
        protected object ProgressMutex
        {
            // The same lock object comes from the main view model, so every progress view model
            // locks on it.
            get { return this.MainViewModel.ProgressMutex; }
        }

        /// <summary>
        /// Gets or sets the current progress of the event.
        /// </summary>
        public double Progress
        {
            get { return _Progress; }
            set
            {
                if (_Progress != value)
                {
                    _Progress = value;
                    // Marshalled to the View's dispatcher, so Progress can be set from another
                    // thread. View must be set before Progress changes.
                    this.OnPropertyChanged("Progress", View);
                }
            }
        }
    }
}

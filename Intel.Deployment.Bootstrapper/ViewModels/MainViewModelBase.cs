namespace Intel.Deployment.Bootstrapper.ViewModels
{
    /// <summary>
    /// The view model that the bootstrapper application runs.
    /// </summary>
    public abstract class MainViewModelBase : NotifyPropertyBase
    {
        /// <summary>
        /// Runs the setup session until it ends.
        /// </summary>
        public abstract void Run();
    }
}

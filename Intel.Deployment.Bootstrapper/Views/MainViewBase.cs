using System.Windows;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// A base class for the Bootstrapper views.
    /// </summary>
    public abstract class MainViewBase : Window
    {
        /// <summary>
        /// Run, or show, the view.
        /// </summary>
        public virtual void Run()
        {
            // With Display.None the window is never shown, and setup runs without any UI.
            if (Settings.Current.Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.None)
                this.Show();
        }

        /// <summary>
        /// Closes the main view, thread safely, so to speak.
        /// </summary>
        public virtual void CloseThreadSafe()
        {
            // Close must run on the window's own thread. From other threads it is invoked
            // synchronously, so the caller waits until the window has closed.
            if (this.Dispatcher.CheckAccess())
                this.Close();
            else
                this.Dispatcher.Invoke(() => this.Close());
        }
    }
}

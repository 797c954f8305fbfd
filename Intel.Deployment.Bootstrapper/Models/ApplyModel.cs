namespace Intel.Deployment.Bootstrapper.Models
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    class ApplyModel : BaseModel
    {
        // Events

        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        // Constructors

        public ApplyModel()
        {
            BootstrapperApp.Current.ApplyComplete += this.OnApplyComplete;
        }

        // Actions

        /// <summary>
        /// The handle is taken on the window's thread; a window never shown has none, and the
        /// engine then applies without a parent window.
        /// </summary>
        public void Apply(Window window)
        {
            IntPtr handle = IntPtr.Zero;
            window.Dispatcher.Invoke(() => handle = new WindowInteropHelper(window).Handle);
            this.Engine.Apply(handle);
        }

        // Event handlers

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            var handler = this.ApplyComplete;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}

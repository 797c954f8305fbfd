using Intel.Deployment.Bootstrapper.ViewModels;
using Intel.Deployment.Bootstrapper;
using System;
using System.Linq;
using System.Security.Principal;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// The main Bootstrapper Application implementation.
    /// </summary>
    public abstract class BootstrapperApp : BootstrapperApplication
    {
        /// <summary>
        /// Backing member for the Model property.
        /// </summary>
        MainViewModel _Model;

        /// <summary>
        /// Initializes a new instance of the BootstrapperApp class.
        /// </summary>
        public BootstrapperApp()
        {
            // Set before anything else runs, so view models reading BootstrapperApp.Current for
            // Command and Engine find this instance. A later instance would replace it.
            BootstrapperApp.Current = this;

            this.Log = new Log(" ** Bundle ** ", true);
        }

        /// <summary>
        /// Gets the current BootstrapperApp instance.
        /// </summary>
        public static BootstrapperApp Current { get; protected set; }

        /// <summary>
        /// Gets the Log instance.
        /// </summary>
        public Log Log { get; protected set; }

        /// <summary>
        /// Returns the MainViewModel; a new MainViewModel instance when null.
        /// </summary>
        public virtual MainViewModelBase Model
        {
            get
            {
                // Created on first read and kept, so every later read returns the same view model.
                if (_Model == null)
                    _Model = new MainViewModel();

                return _Model;
            }
        }

        /// <summary>
        /// Gets or sets the result of the bootstrapper application.
        /// </summary>
        public Int32 Result { get; set; }

        /// <summary>
        /// Prepares to run the application.
        /// </summary>
        protected virtual void PrepareToRun()
        {
            try
            {
                Log.WriteLine("Preparing to run the bootstapper application.");

                PrepareSettings();
            }
            catch
            {
                Log.WriteException("An error occurred while preparing the bootstrapper application.");

                // Rethrown after logging, so the caller still sees the original exception and its
                // stack trace.
                throw;
            }
        }

        protected virtual void PrepareSettings() {
            // Override to prepare the Settings instance.
        }

        /// <summary>
        /// The main entry for the Bootstrapper/Burn application..
        /// </summary>
        protected override void Run()
        {
            try
            {
                this.PrepareToRun();

                Log.Current.WriteLine("Command line:");
                Log.Current.WriteLine("Environment.CommandLine: " + Environment.CommandLine);
                Log.Current.WriteLine("this.Command.GetCommandLineArgs(): " + String.Join(" ", this.Command.GetCommandLineArgs()));

                this.Model.Run();
            }
            catch (Exception ex)
            {
                // Any exception that escapes the view model replaces whatever Result held with
                // 1603 as the exit code.
                this.Result = 1603;
                Log.WriteException(ex);
            }
            // Reached on both paths, so the engine always receives Result, which stays 0 unless
            // something set it.
            Engine.Quit(this.Result);
        }

        /// <summary>
        /// The handler for Shutdown events.
        /// </summary>
        /// <param name="args">Information about the event.</param>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            // Checked before the 1641 case. A restart policy of Never with a non-full display
            // drops every restart request, even after a restart was already caught.
            if (Settings.Current.Restart == Restart.Never && Settings.Current.Display != Display.Full)
            {
                // We simply override the result to Result.None.
                args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.None;
            }
            else if (this.Result == 1641)
            {
                // If we have already caught the restart case in detection, then we do not want to attempt to use the
                // bootstrapper restart API call because this will cause the early command to run a second time.
                args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
            }
            else if (args.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart)
            {
                // Here the engine asked for a restart that Result does not reflect. This is only
                // logged, and args.Result stays Restart.
                this.Log.WriteException(new Exception(" Error: args.Result == Result.Restart && this.Result != Win32Error.RebootInitiated"));
            }

            // Runs last, so the base handler sees the final args.Result.
            base.OnShutdown(args);
        }
   }
}

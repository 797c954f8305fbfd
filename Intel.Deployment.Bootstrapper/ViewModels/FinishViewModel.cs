/*
 * Backs the final page. It exposes the engine's log file path and a command that opens that path
 * with the helper's explorer launch.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

using Intel.Deployment.Bootstrapper.Views;
using Intel.Deployment.Bootstrapper.Properties;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class FinishViewModel : BaseViewModel
    {
        #region Member Vars/Props

        // -- IFinishViewModel ---------------------------------

        public string LogLocation
        {
            get
            {
                // Filled lazily from the WixBundleLog engine variable and made absolute with
                // Path.GetFullPath, which resolves a relative path against the current directory.
                // Any failure is swallowed and leaves the value empty, so the next read tries
                // again.
                if (String.IsNullOrWhiteSpace(_LogLocation))
                {
                    try
                    {
                        string logLocation = Engine.StringVariables["WixBundleLog"];

                        // resolve possibility of relative path
                        _LogLocation = Path.GetFullPath(logLocation);
                    }
                    catch { }
                }

                return _LogLocation;
            }
            set
            {
                // Only an explicit set raises a change. Filling the value lazily in the getter
                // does not notify the view.
                if (value != _LogLocation)
                {
                    _LogLocation = value;
                    OnPropertyChanged("LogLocation");
                }
            }
        } 
        private String _LogLocation;
        #endregion

        #region Commands

        // -- ICommands -------------------------------------

        public ICommand ViewLogsCommand
        {
            get
            {
                if (_ViewLogsCommand == null)
                {
                    // The command is created once, and it reads LogLocation each time it runs, so
                    // the lookup is not done until the command is first executed.
                    _ViewLogsCommand = new RelayCommand(param => {
                        Helper.LaunchExplorer(this.LogLocation);
                    }); 
                }

                return _ViewLogsCommand;
            }
        } private ICommand _ViewLogsCommand;

        #endregion

        #region Ctor

        public FinishViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.FinishView_BannerSubtitle;
            View = new FinishView(this);
        }
        #endregion

    }
}

/*
 * Backs the restart page. It shows a log link that is enabled only when a log path is known, and
 * offers restart-now and restart-later commands. Each of those stores a different result code on
 * the app and then closes the main window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

using Intel.Deployment.Bootstrapper.Views;
using Intel.Deployment.Bootstrapper.Properties;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class RestartViewModel : BaseViewModel
    {
        #region Member Vars/Props

        public string LogLocation
        {
            get
            {
                // Same lazy lookup as on the finish page: it reads the WixBundleLog variable and
                // makes the path absolute. Failures are swallowed, so the value stays empty and is
                // tried again on the next read.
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
                    _ViewLogsCommand = new RelayCommand(param => {
                        Helper.LaunchExplorer(this.LogLocation);
                    }); 
                }

                return _ViewLogsCommand;
            }
        }
        private ICommand _ViewLogsCommand;

        public bool ViewLogsEnabled
        {
            get
            {
                // Reading this can start the log lookup. It raises no change notification of its
                // own, so it keeps the value it had when first bound.
                return !String.IsNullOrWhiteSpace(this.LogLocation);
            }
        }

        public ICommand RestartNowCommand
        {
            get
            {
                if (_RestartNowCommand == null)
                {
                    _RestartNowCommand = new RelayCommand(DoRestartInitiated);
                }

                return _RestartNowCommand;
            }
        }
        private ICommand _RestartNowCommand;

        public ICommand RestartLaterCommand
        {
            get
            {
                if (_RestartLaterCommand == null)
                {
                    _RestartLaterCommand = new RelayCommand(DoRestartRequired);
                }

                return _RestartLaterCommand;
            }
        }
        private ICommand _RestartLaterCommand;
        #endregion

        #region Ctor

        public RestartViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Uses the finish page's banner subtitle resource.
            BannerSubtitle = Resources.FinishView_BannerSubtitle;
            View = new RestartView(this);
        }
        #endregion

        #region Private Methods

        private void DoRestartInitiated(object param)
        {
            // The result is stored before Close, so it is already set when the window shuts. This
            // command and RestartLaterCommand differ only in the code they store.
            BootstrapperApp.Current.Result = 1641;
            MainViewModel.Window.Close();
        }

        private void DoRestartRequired(object param)
        {
            // Stores 3010 instead of 1641 and then closes the window in the same way.
            BootstrapperApp.Current.Result = 3010;
            MainViewModel.Window.Close();
        }
        #endregion
    }
}

using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows.Threading;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    /// <summary>
    /// A base class for the Bootstrapper view models.
    /// </summary>
    public class BaseViewModel : NotifyPropertyBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the BaseViewModel class.
        /// </summary>
        public BaseViewModel(MainViewModel mainViewModel)
        {
            // Command delegates capture this instance when they are first read. Replacing
            // MainViewModel later does not rebind commands that already exist.
            this.MainViewModel = mainViewModel;
        }
        #endregion

        #region Bootstrapper framework - utilities
        /// <summary>
        /// Convenient variable for the Bundle Command Line
        /// </summary>
        public Command Command
        {
            // Read from BootstrapperApp.Current on every access, so the application object must be
            // constructed first.
            get { return BootstrapperApp.Current.Command; }
        }

        /// <summary>
        /// Convenient variable for the Bundle Engine
        /// </summary>
        public Engine Engine
        {
            get { return BootstrapperApp.Current.Engine; }
        }
        #endregion

        #region MainViewModel
        /// <summary>
        /// Gets or sets the Main View Model instance.
        /// </summary>
        public MainViewModel MainViewModel { get; set; }
        #endregion
            
        #region View Properties
        /// <summary>
        /// Backing member for the View property.
        /// </summary>
        private System.Windows.Controls.UserControl _View;

        /// <summary>
        /// Gets or sets the relevant view.
        /// </summary>
        public System.Windows.Controls.UserControl View
        {
            get { return _View; }
            set
            {
                // Compares control instances by reference. Assigning the same control raises no
                // event.
                if (_View != value)
                {
                    _View = value;
                    // Raised on the calling thread, unlike Progress, which is marshalled to the
                    // view's dispatcher.
                    this.OnPropertyChanged("View");
                }
            }
        }

        /// <summary>
        /// Backing member for the BannerTitle property.
        /// </summary>
        private String _BannerTitle;

        /// <summary>
        /// Gets or sets the title of the banner.
        /// </summary>
        public String BannerTitle
        {
            get { return _BannerTitle; }
            set
            {
                // String comparison is by value, so assigning equal text raises no event.
                if (_BannerTitle != value)
                {
                    _BannerTitle = value;
                    this.OnPropertyChanged("BannerTitle");
                }
            }
        }

        /// <summary>
        /// Backing member for the BannerSubtitle property.
        /// </summary>
        private String _BannerSubtitle;

        /// <summary>
        /// Gets or sets the subtitle of the banner.
        /// </summary>
        public String BannerSubtitle
        {
            get { return _BannerSubtitle; }
            set
            {
                if (_BannerSubtitle != value)
                {
                    _BannerSubtitle = value;
                    this.OnPropertyChanged("BannerSubtitle");
                }
            }
        }
        #endregion

        #region Commands


        /// <summary>
        /// The back command for the Detection view.
        /// </summary>
        System.Windows.Input.ICommand _BackCommand;

        /// <summary>
        /// Gets the back command instance.
        /// </summary>
        public System.Windows.Input.ICommand BackCommand
        {
            get
            {
                // Created on first read and cached. The delegate is bound to whatever
                // MainViewModel is at that moment.
                if (_BackCommand == null)
                    _BackCommand = new RelayCommand(this.MainViewModel.DoBackCommand);

                return _BackCommand;
            }
        }

        /// <summary>
        /// The next command for the progress view.
        /// </summary>
        System.Windows.Input.ICommand _NextCommand;

        /// <summary>
        /// Gets the next command instance.
        /// </summary>
        public System.Windows.Input.ICommand NextCommand
        {
            get
            {
                // Cached the same way as BackCommand.
                if (_NextCommand == null)
                    _NextCommand = new RelayCommand(this.MainViewModel.DoNextCommand);

                return _NextCommand;
            }
        }

        /// <summary>
        /// The custom command for the progress view has the same behavior as the internal close command; used for vernacular reasons only.
        /// </summary>
        System.Windows.Input.ICommand _NextApplyCommand;

        /// <summary>
        /// Gets the next-apply command instance.
        /// </summary>
        public System.Windows.Input.ICommand NextApplyCommand
        {
            get
            {
                // Cached the same way as BackCommand.
                if (_NextApplyCommand == null)
                    _NextApplyCommand = new RelayCommand(this.MainViewModel.DoNextApplyCommand);

                return _NextApplyCommand;
            }
        }

        /// <summary>
        /// The cancel command for setup.
        /// </summary>
        System.Windows.Input.ICommand _CancelSetupCommand;

        /// <summary>
        /// Gets the cancel command instance.
        /// </summary>
        public System.Windows.Input.ICommand CancelSetupCommand
        {
            get
            {
                // Cached the same way as BackCommand.
                if (_CancelSetupCommand == null)
                    _CancelSetupCommand = new RelayCommand(this.MainViewModel.CancelSetup);

                return _CancelSetupCommand;
            }
        }

        System.Windows.Input.ICommand _CloseCommand;
        /// <summary>
        /// Gets the Close command instance.
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand
        {
            get
            {
                // Cached the same way as BackCommand.
                if (_CloseCommand == null)
                    _CloseCommand = new RelayCommand(this.MainViewModel.DoCloseCommand);

                return _CloseCommand;
            }
        }
        #endregion
    }
}

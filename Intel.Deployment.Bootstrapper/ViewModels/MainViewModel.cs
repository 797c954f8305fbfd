/*
 * Drives the bootstrapper's pages and its install or extract sequence from one dispatcher loop.
 * Run reads the run mode and display level from Settings, fills the ViewManager with pages, starts
 * detection or extraction, and then blocks in the dispatcher loop. Model completion events chain
 * the steps. Detection leads to planning, either automatically below full display or from
 * DoNextApplyCommand. Planning starts apply, and apply or extract completion sets the exit result
 * and then shows a finish, restart or error page, or ends the loop. State, PreApplyState and
 * Canceled are shared between these handlers and the engine's error callback, and ProgressMutex
 * guards the cancel answer.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Intel.Deployment.Bootstrapper.Models;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class MainViewModel : MainViewModelBase
    {
        /// <summary>
        /// Taken both by the cancel prompt and by OnError(ErrorEventArgs), so the engine's error
        /// handler waits while the user is still answering the cancel question.
        /// </summary>
        internal object ProgressMutex = new object();
        private Dispatcher _Dispatcher;
        public BaseViewModel _CurrentViewModel;
        private bool _Canceled;
        private string _BannerTitle;
        private InstallationState _State;

        public MainViewModel()
        {
            ViewManager = new ViewManager();
            Window = new Views.MainView(this);
            // Captures the constructing thread's dispatcher; the completion handlers call
            // InvokeShutdown on it to end the loop that Run enters.
            Dispatcher = Dispatcher.CurrentDispatcher;

        }

        public Views.MainView Window
        {
            get;
            private set;
        }

        public Dispatcher Dispatcher
        {
            get { return _Dispatcher; }
            private set { _Dispatcher = value; }
        }

        public Command Command
        {
            get { return BootstrapperApp.Current.Command;}
        }

        public Engine Engine
        {
            get { return BootstrapperApp.Current.Engine; }
        }

        public string BannerTitle
        {
            get
            {
                return _BannerTitle;
            }
            set
            {
                if (_BannerTitle != value)
                {
                    _BannerTitle = value;
                    OnPropertyChanged("BannerTitle");
                }
            }
        }

        internal Models.DetectModel DetectModel
        {
            get;
            set;
        }

        internal Models.PlanModel PlanModel
        {
            get;
            set;
        }

        internal Models.ApplyModel ApplyModel
        {
            get;
            set;
        }

        internal Models.ExtractModel ExtractModel
        {
            get;
            set;
        }

        public Intel.Deployment.Bootstrapper.Models.ViewManager ViewManager
        {
            get;
            set;
        }

        public HelpViewModel HelpViewModel
        {
            get;
            private set;
        }

        public ErrorViewModel ErrorViewModel
        {
            get;
            private set;
        }

        public IntroViewModel IntroViewModel
        {
            get;
            private set;
        }

        public DowngradePromptViewModel DowngradePromptViewModel
        {
            get;
            private set;
        }

        public ReadmeViewModel ReadmeViewModel
        {
            get;
            private set;
        }

        public LicenseViewModel LicenseViewModel
        {
            get;
            private set;
        }

        public ExtractProgressViewModel ExtractProgressViewModel
        {
            get;
            private set;
        }

        public DetectProgressViewModel DetectProgressViewModel {
            get;
            private set;
        }

        public ApplyProgressViewModel ApplyProgressViewModel {
            get;
            private set;
        }

        public FinishViewModel FinishViewModel {
            get;
            private set;
        }

        public RestartViewModel RestartViewModel {
            get;
            private set;
        }

        public InstallationState State {
            get {
                return _State;
            }
            set
            {
                if (_State != value) {
                    _State = value;
                    OnPropertyChanged("State");
                    // CancelEnabled depends on State through the cancel command's can-execute
                    // check, so its change is raised together with State's.
                    OnPropertyChanged("CancelEnabled");
                }
            }
        }

        public InstallationState PreApplyState
        {
            get;
            set;
        }

        private bool Downgrade
        {
            get;
            set;
        }

        private ICommand _CloseCommand;
        public ICommand CloseCommand {
            get {
                if (_CloseCommand == null) {
                    // Created on first access and reused afterwards.
                    _CloseCommand = new RelayCommand((param) => {
                        Window.Close();
                    });
                }
                return _CloseCommand;
            }
        }

        private ICommand _CancelCommand;
        public ICommand CancelCommand {
            get {
                if (_CancelCommand == null) {
                    _CancelCommand = new RelayCommand((param) => {
                        // Holding ProgressMutex while the prompt is open makes
                        // OnError(ErrorEventArgs) wait for the answer before it decides whether to
                        // reply Cancel.
                        lock (ProgressMutex) {
                            Canceled = MessageBoxResult.Yes == MessageBox.Show(Window, "Are you sure you want to cancel?", "WiX Toolset", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                        }
                    },
                    (param) => {
                        // Cancel is offered only while State is Applying.
                        return State == InstallationState.Applying;
                    });
                }
                return _CancelCommand;
            }
        }

        public bool CancelEnabled {
            get {
                // Evaluates the same predicate as the command, so it is true only while State is
                // Applying.
                return CancelCommand.CanExecute(this);
            }
        }

        public bool Canceled {
            get {
                return _Canceled;
            }
            set {
                if (_Canceled != value) {
                    _Canceled = value;
                    OnPropertyChanged("Canceled");
                }
            }
        }

        public override void Run() {
            // The banner takes the bundle's name from the engine variable WixBundleName.
            BannerTitle = Engine.StringVariables["WixBundleName"];

            // Must come before the switch below, which reads the view model properties that
            // InitializeModels fills; they are null until then.
            InitializeModels();

            switch (Settings.Current.RunMode) {
                case RunMode.Install:
                case RunMode.Modify:
                case RunMode.Repair:
                case RunMode.Uninstall:
                    // Install, modify, repair and uninstall share one sequence: detection
                    // progress, then intro, license and readme with full display, then apply
                    // progress; detection starts at once.
                    ViewManager.DetectionViewModel = DetectProgressViewModel;
                    if (Settings.Current.Display == Display.Full) {
                        ViewManager.InteractionViewModels.Add(IntroViewModel);
                        ViewManager.InteractionViewModels.Add(LicenseViewModel);
                        ViewManager.InteractionViewModels.Add(ReadmeViewModel);
                    }
                    ViewManager.ProgressViewModel = ApplyProgressViewModel;
                    DetectState();
                    break;
                case RunMode.Extract:
                    // Extraction skips detection and planning, and its result arrives through
                    // ExtractModel_ExtractComplete.
                    ViewManager.ProgressViewModel = ExtractProgressViewModel;
                    ExtractModel.BeginExtract(Settings.Current.TargetPath);
                    break;
                case RunMode.ExtractMup:
                    ViewManager.ProgressViewModel = ExtractProgressViewModel;
                    ExtractModel.BeginExtractMup(Settings.Current.TargetPath);
                    break;
                // NoInstall sets up no pages and starts no model.
                case RunMode.NoInstall:
                    break;
                case RunMode.Help:
                    ViewManager.InteractionViewModels.Add(HelpViewModel);
                    break;
            }

            // The window is shown only when display is above None, but silent runs still block in
            // the loop below until a handler calls InvokeShutdown.
            if (Settings.Current.Display > Display.None) {
                ViewManager.NextView();
                Window.Show();
            }

            Dispatcher.Run();
        }

        public void InitializeModels()
        {

            // Every handler is attached here, before Run starts any model, so no completion event
            // is raised without a subscriber.
            BootstrapperApp.Current.Error += BootstrapperApplication_Error;

            DetectModel = new Intel.Deployment.Bootstrapper.Models.DetectModel();
            DetectModel.DowngradeDetected += DetectModel_DowngradeDetected;
            DetectModel.DetectComplete += DetectModel_DetectComplete;

            PlanModel = new Intel.Deployment.Bootstrapper.Models.PlanModel();
            PlanModel.PlanComplete += PlanModel_PlanComplete;

            ApplyModel = new Intel.Deployment.Bootstrapper.Models.ApplyModel();
            ApplyModel.ApplyComplete += ApplyModel_ApplyComplete;

            ExtractModel = new Intel.Deployment.Bootstrapper.Models.ExtractModel();
            ExtractModel.ExtractComplete += ExtractModel_ExtractComplete;

            HelpViewModel = new HelpViewModel(this);
            ErrorViewModel = new ErrorViewModel(this);
            IntroViewModel = new IntroViewModel(this);
            DowngradePromptViewModel = new DowngradePromptViewModel(this);
            LicenseViewModel = new LicenseViewModel(this);
            ReadmeViewModel = new ReadmeViewModel(this);

            ExtractProgressViewModel = new ExtractProgressViewModel(this);
            DetectProgressViewModel = new DetectProgressViewModel(this);
            ApplyProgressViewModel = new ApplyProgressViewModel(this);

            FinishViewModel = new FinishViewModel(this);
            RestartViewModel = new RestartViewModel(this);

        }

        public void DetectState()
        {
            Canceled = false;
            State = InstallationState.Initializing;
            // Canceled is reset and State moved to Initializing before the detect model starts.
            DetectModel.DetectState();
        }

        void DetectModel_DowngradeDetected(object sender, EventArgs e)
        {
            // Only recorded here; DetectModel_DetectComplete acts on it once detection finishes.
            Downgrade = true;
        }

        void DetectModel_DetectComplete(object sender, Models.SuccessEventArgs e)
        {
            if (e.Success) {
                // The newer-version state is set only when detection succeeds.
                if (Downgrade) {
                    State = InstallationState.DetectedNewer;
                }

                if (Settings.Current.Display > Display.None) {
                    // Only Install advances the pages after detection; uninstall, repair and
                    // modify leave the current page, and any other run mode is logged as invalid.
                    switch (Settings.Current.RunMode) {
                        case RunMode.Install:
                            // With full display, an unforced downgrade puts the downgrade prompt
                            // ahead of the other interaction pages and shows it.
                            if (Downgrade && !Settings.Current.ForceDowngrade) {
                                if (Settings.Current.Display == Display.Full) {
                                    ViewManager.InteractionViewModels.Insert(0, DowngradePromptViewModel);
                                    ViewManager.NextView();
                                }
                                else {
                                    // Error 1639 is logged here, and the run ends with it below,
                                    // unplanned, because display is below Full in this branch.
                                    Log.Current.WriteException(new Exception("Downgrade detected in non-interactive mode, and is not forced.", new System.ComponentModel.Win32Exception(Settings.ErrorInvalidCommandLine)));
                                }
                            }
                            else {
                                ViewManager.NextView();
                            }
                            break;
                        case RunMode.Uninstall:
                        case RunMode.Repair:
                        case RunMode.Modify:
                            break;
                        default:
                            Log.Current.WriteException(new Exception(" Error, invalid value: Settings.Current.RunMode = " + Settings.Current.RunMode));
                            break;
                    }
                }
                // Reduced display has no pages to click through, so planning starts without user
                // input, unless a downgrade is not forced; modify needs the full UI. Both end the
                // run with error 1639.
                if (Settings.Current.Display < Display.Full) {
                    switch (Settings.Current.RunMode) {
                        case RunMode.Install:
                        case RunMode.Repair:
                        case RunMode.Uninstall:
                            // Only Install is refused for an unforced downgrade; repair and
                            // uninstall still plan when Downgrade is set.
                            if (Settings.Current.RunMode == RunMode.Install && Downgrade && !Settings.Current.ForceDowngrade) {
                                OnError(new Models.SuccessEventArgs(Settings.ErrorInvalidCommandLine));
                            }
                            else {
                                Plan(Settings.Current.RunMode);
                            }
                            break;
                        case RunMode.Modify:
                            Log.Current.WriteException(new Exception(" Error: Settings.Current.RunMode == RunMode.Modify && Settings.Current.Display != Display.Full"));
                            OnError(new Models.SuccessEventArgs(Settings.ErrorInvalidCommandLine));
                            break;
                        default:
                            Log.Current.WriteException(new Exception(" Error, invalid value: Settings.Current.RunMode = " + Settings.Current.RunMode));
                            break;
                    }
                }
            }
            else {
                // A failed detection marks the run failed and goes through the same error path as
                // a failed plan.
                State = InstallationState.Failed;
                OnError(e);
            }
        }

        private void Plan(RunMode runMode)
        {
            Canceled = false;
            // Canceled is reset first so that an earlier value does not carry into this plan;
            // ToLaunchAction turns the run mode into the engine action to plan.
            PlanModel.Plan(runMode.ToLaunchAction());
        }

        void PlanModel_PlanComplete(object sender, Models.SuccessEventArgs e)
        {
            if (e.Success) {
                // The pre-apply state is kept so that OnError(ErrorEventArgs) can restore it on
                // error 1223, and ApplyModel_ApplyComplete can tell that case apart.
                PreApplyState = State;
                State = InstallationState.Applying;
                // MSI switches built from the settings reach the engine as the string variable
                // IIF_MSI_SWITCHES before apply starts.
                Engine.StringVariables["IIF_MSI_SWITCHES"] = Settings.Current.ToMsiPropertyString();
                ApplyModel.Apply(Window);
            }
            else {
                State = InstallationState.Failed;
                OnError(e);
            }
        }

        void ApplyModel_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // The apply status becomes the exit result first; below full display, a pending
            // restart replaces it further down.
            BootstrapperApp.Current.Result = e.Status;

            if (Settings.Current.Display == Display.Full) {
                // State is back at PreApplyState when OnError(ErrorEventArgs) reset it after error
                // 1223 during apply; in that case the pages are left unchanged.
                if (State != PreApplyState) {
                    if (Models.SuccessEventArgs.Succeeded(e.Status)) {
                        State = InstallationState.Applied;
                        // The engine's restart value picks the completion page: None gives the
                        // finish page, and any other value gives the restart page.
                        if (e.Restart == ApplyRestart.None) {
                            ViewManager.CompletionViewModel = FinishViewModel;
                        }
                        else {
                            ViewManager.CompletionViewModel = RestartViewModel;
                        }
                        ViewManager.NextView();
                    }
                    else {
                        State = InstallationState.Failed;
                        ViewManager.GoToErrorView(ErrorViewModel, e.Status);
                    }
                }
            }
            else {
                // Example: a run that needs a restart exits with 1641 when the Restart setting is
                // Always or Automatic, and with 3010 for any other setting, replacing the apply
                // status.
                if (e.Restart != ApplyRestart.None) {
                    if (Settings.Current.Restart == Restart.Always || Settings.Current.Restart == Restart.Automatic) {
                        BootstrapperApp.Current.Result = 1641;
                    }
                    else {
                        BootstrapperApp.Current.Result = 3010;
                    }
                }
                // A silent display ends the dispatcher loop, and a passive display closes the
                // window.
                if (Settings.Current.Display <= Display.None) {
                    Dispatcher.InvokeShutdown();
                }
                else if (Settings.Current.Display == Display.Passive) {
                    Window.CloseThreadSafe();
                }
            }
        }

        void ExtractModel_ExtractComplete(object sender, Models.SuccessEventArgs e)
        {
            // The extraction's error code becomes the exit result, whatever the display.
            BootstrapperApp.Current.Result = e.ErrorCode;
            switch (Settings.Current.Display) {
                case Display.None:
                    Dispatcher.InvokeShutdown();
                    break;
                case Display.Passive:
                    Window.CloseThreadSafe();
                    break;
                case Display.Full:
                    // An error code of zero counts as success and shows the finish page; any other
                    // code opens the error page with that code.
                    if (e.ErrorCode == 0) {
                        ViewManager.CompletionViewModel = FinishViewModel;
                        ViewManager.NextView();
                    }
                    else {
                        ViewManager.GoToErrorView(ErrorViewModel, e.ErrorCode);
                    }
                    break;
            }
        }

        void BootstrapperApplication_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // Engine errors go to the ErrorEventArgs overload, which answers the engine through
            // e.Result rather than ending the run.
            OnError(e);
        }

        private void OnError(Models.SuccessEventArgs e)
        {
            // The error code becomes the exit result even when no error page can be shown; then
            // the run ends, as after apply.
            BootstrapperApp.Current.Result = e.ErrorCode;
            // Pages exist only with full display; silent runs stop the loop, and passive runs
            // close the window.
            if (Settings.Current.Display == Display.Full) {
                ViewManager.GoToErrorView(ErrorViewModel, e.ErrorCode);
            }
            else if (Settings.Current.Display <= Display.None) {
                Dispatcher.InvokeShutdown();
            }
            else if (Settings.Current.Display == Display.Passive) {
                Window.CloseThreadSafe();
            }
        }

        /// <summary>
        /// Sets the reply the engine reads from e.Result. After a confirmed cancel it replies
        /// Cancel. Error 1223 during apply rolls State back to PreApplyState without setting a
        /// reply. Otherwise, with full display only, the error is shown and the user's choice is
        /// returned.
        /// </summary>
        private void OnError(ErrorEventArgs e)
        {
            lock (ProgressMutex) {
                if (Canceled) {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
                else if (e.ErrorCode == 1223 && State == InstallationState.Applying) {
                    State = PreApplyState;
                }
                else {
                    if (Settings.Current.Display == Display.Full) {
                        var buttons = MessageBoxButton.OK;
                        var result = MessageBoxResult.None;

                        // The low four bits of UIHint select the buttons; unlisted values, such as
                        // 2, keep OK.
                        switch (e.UIHint & 0xf) {
                            case 0://MB_OK
                                buttons = MessageBoxButton.OK;
                                break;
                            case 1://MB_OKCANCEL
                                buttons = MessageBoxButton.OKCancel;
                                break;
                            case 3://MB_YESNOCANCEL
                                buttons = MessageBoxButton.YesNoCancel;
                                break;
                            case 4://MB_YESNO
                                buttons = MessageBoxButton.YesNo;
                                break;
                        }

                        // A plain OK hint replies Ok without showing anything. Choices are shown
                        // through Window.Dispatcher.Invoke, which runs the box on the window's
                        // thread and waits for the answer.
                        if (buttons > MessageBoxButton.OK) {
                            Window.Dispatcher.Invoke(() => {
                                result = MessageBox.Show(Window, e.ErrorMessage, "An unexpected error occurred.", buttons, MessageBoxImage.Hand);
                            });

                            // WPF's OKCancel, YesNoCancel and YesNo values equal the hint numbers,
                            // so for these the check holds and the chosen MessageBoxResult is cast
                            // straight to the engine's Result.
                            if ((e.UIHint & 0xf) == (int)buttons) {
                                e.Result = (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result)result;
                            }
                        }
                        else {
                            e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                        }
                    }
                }
            }
        }

        internal void DoBackCommand(object param)
        {
            ViewManager.PreviousView();
        }

        internal void DoNextCommand(object param)
        {
            ViewManager.NextView();
        }

        internal void DoNextApplyCommand(object param)
        {
            // Advances the page and then starts planning for the configured run mode; with full
            // display, this is where the user's path through the pages reaches planning.
            ViewManager.NextView();
            Plan(Settings.Current.RunMode);
        }

        internal void CancelSetup(object param)
        {
            // The window closes only on Yes; answering No leaves setup running.
            if (MessageBox.Show(Window, "Are you sure you want to quit?", "Quit Setup", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                Window.Close();
            }
        }

        internal void DoCloseCommand(object param)
        {
            Window.Close();
        }

    }
}

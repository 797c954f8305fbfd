using Intel.Deployment.Bootstrapper.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.Models
{
    /// <summary>
    /// Tracks the current screen in the sequence Detection, Interaction[0..n], Progress,
    /// Completion. Each change of CurrentViewModel notifies both CurrentViewModel and View.
    /// </summary>
    public class ViewManager : NotifyPropertyBase
    {
        /// <summary>
        /// Backing member for the CurrentViewModel property.
        /// </summary>
        BaseViewModel _CurrentViewModel;

        /// <summary>
        /// Initializes a new instance of the ViewManager class.
        /// </summary>
        public ViewManager()
        {
            this.InteractionViewModels = new List<BaseViewModel>();
        }

        /// <summary>
        /// Gets the current view model.
        /// </summary>
        public BaseViewModel CurrentViewModel
        {
            get
            {
                return _CurrentViewModel;
            }
            private set
            {
                // Assigning the same instance raises nothing, and neither does null (a view that
                // is not configured), since the notifications below read its View.
                if (value != null && !IsSameView(_CurrentViewModel, value))
                {
                    _CurrentViewModel = value;
                    // Raised on the new view's dispatcher, so the setter may be reached from a
                    // worker thread.
                    base.OnPropertyChanged("CurrentViewModel", _CurrentViewModel.View);
                    base.OnPropertyChanged("View", _CurrentViewModel.View);
                }
            }
        }

        /// <summary>
        /// Gets the current view.
        /// </summary>
        public System.Windows.Controls.UserControl View
        {
            // Only valid once some view is current.
            get { return this.CurrentViewModel.View; }
        }


        #region Views
        /// <summary>
        /// Gets or sets the detection view model.
        /// </summary>
        public BaseViewModel DetectionViewModel { get; set; }

        /// <summary>
        /// Gets or sets the interaction view models.
        /// </summary>
        public List<BaseViewModel> InteractionViewModels { get; set; }

        /// <summary>
        /// Gets or sets the progress view model.
        /// </summary>
        public BaseViewModel ProgressViewModel { get; set; }

        /// <summary>
        /// Gets or sets the completion view model.
        /// </summary>
        public BaseViewModel CompletionViewModel { get; set; }
        #endregion


        /// <summary>
        /// Switch to the first view, depending on what kind of display setting is applied.
        /// </summary>
        public void FirstView()
        {
            // The branch order sets the priority. Interaction and completion screens open first
            // only in Full. In Passive the first screen is detection or progress.
            if (Settings.Current.Display != Display.None)
            {
                if (DetectionViewModel != null)
                    CurrentViewModel = DetectionViewModel;
                else if (InteractionViewModels.Any() && Settings.Current.Display == Display.Full)
                    CurrentViewModel = InteractionViewModels.First();
                else if (ProgressViewModel != null)
                    CurrentViewModel = ProgressViewModel;
                else if (CompletionViewModel != null && Settings.Current.Display == Display.Full)
                    CurrentViewModel = CompletionViewModel;
                else
                {
                    // Logged without throwing, and the current view stays as it was.
                    Log.Current.WriteException("No first view could be found.");
                }
            }
        }

        /// <summary>
        /// Switch to the previous view.
        /// </summary>
        public void PreviousView()
        {
            // Going back is possible only in Full display. In any other mode this does nothing.
            if (Settings.Current.Display == Display.Full)
            {
                if (CurrentViewModel == null)
                {
                    // this would really be quite bad, and would ideally means an application closing state...
                    Log.Current.WriteException("No previous view could be found, current view is null.");
                    return;
                }
                else if (IsSameView(CurrentViewModel, DetectionViewModel))
                {
                    Log.Current.WriteException("No previous view could be found, current view is Detection view.");
                    return;
                }
                else if (this.InteractionViewModels.Any(model => IsSameView(model, CurrentViewModel)))
                {
                    if (IsFirstView(CurrentViewModel, InteractionViewModels))
                    {
                        Log.Current.WriteException("Current view is Interaction[0] view, cannot go 'Back' from this view.");

                        // After the log entry, the view still moves back to the detection view,
                        // when there is one.
                        CurrentViewModel = DetectionViewModel;
                    }
                    else {
                        // The index is at least 1 here, because the first entry is handled above.
                        // For example, index 2 moves to element 1.
                        int currentViewModelIndex = InteractionViewModels.FindIndex(model => IsSameView(model, CurrentViewModel));

                        Log.Current.WriteLine("Changing view: Interaction[n] => Interaction[n - 1]");
                        CurrentViewModel = InteractionViewModels.ElementAt(currentViewModelIndex - 1);
                    }
                }
                else if (IsSameView(CurrentViewModel, ProgressViewModel))
                {
                    Log.Current.WriteException("Current view is Progress view, cannot go 'Back' from this view.");
                    return;
                }
                else if (IsSameView(CurrentViewModel, CompletionViewModel))
                {
                    Log.Current.WriteException("Current view is Completion view, cannot go 'Back' from this view.");
                    return;
                }
                else
                {
                    Log.Current.WriteException("Current view is cannot be found, cannot go 'Back' from an unknown view.");
                }
            }
        }

        /// <summary>
        /// Switch to the next view.
        /// </summary>
        public void NextView()
        {
            // Unlike going back, moving forward also works in Passive display.
            if (Settings.Current.Display != Display.None)
            {
                if (CurrentViewModel == null)
                {
                    Log.Current.WriteLine("Changing view: No view => First view");
                   FirstView();
                }
                else if (IsSameView(CurrentViewModel, DetectionViewModel))
                {
                    // With no interaction screens, detection goes straight to progress.
                    if (InteractionViewModels.Any())
                    {
                        Log.Current.WriteLine("Changing view: Detection => Interaction");
                        CurrentViewModel = InteractionViewModels.First();
                    }
                    else
                    {
                        Log.Current.WriteLine("Changing view: Detection => Progress");
                        CurrentViewModel = ProgressViewModel;
                    }
                }
                else if (InteractionViewModels.Any(model => IsSameView(model, CurrentViewModel)))
                {
                    // The list is non-empty here, because the current view was found in it.
                    if (IsLastView(CurrentViewModel, InteractionViewModels))
                    {
                        Log.Current.WriteLine("Changing view: Interaction => Progress");
                        CurrentViewModel = ProgressViewModel;
                    }
                    else
                    {
                        // The index is below Count - 1, because the last entry is handled above.
                        // For example, index 0 of 3 moves to element 1.
                        int currentViewModelIndex = InteractionViewModels.FindIndex(model => IsSameView(model, CurrentViewModel));

                        Log.Current.WriteLine("Changing view: Interaction[n] => Interaction[n + 1]");
                        CurrentViewModel = InteractionViewModels.ElementAt(currentViewModelIndex + 1);
                    }
                }
                else if (IsSameView(CurrentViewModel, ProgressViewModel))
                {
                    // Without a completion view, progress stays the current view.
                    if (CompletionViewModel != null)
                    {
                        Log.Current.WriteLine("Changing view: Progress => Completion");
                        CurrentViewModel = CompletionViewModel;
                    }
                }
                else if (IsSameView(CurrentViewModel, CompletionViewModel))
                {
                }
            }
        }

        public void NextView(BaseViewModel nextViewModel)
        {

        }

        /// <summary>
        /// Switch to error view.
        /// </summary>
        /// <param name="viewModel">The view model that will switch to data context.</param>
        /// <param name="errorCode">The error code to report.</param>
        public void GoToErrorView(ErrorViewModel viewModel, int errorCode)
        {
            Log.Current.WriteLine("Changing view: Error view");
            // The code is stored before the switch, so it is already in place when the view change
            // is announced.
            viewModel.SetErrorCode(errorCode);
            this.CurrentViewModel = viewModel;
        }

        /// <summary>
        /// Compares by reference only. Null never matches anything, not even another null.
        /// </summary>
        private static Boolean IsSameView(BaseViewModel viewModel1, BaseViewModel viewModel2)
        {
            return viewModel1 != null && viewModel2 != null && ReferenceEquals(viewModel1, viewModel2);
        }

        private static Boolean IsFirstView(BaseViewModel viewModel, List<BaseViewModel> viewModelList)
        {
            // First() and Last() throw on an empty list. Callers reach these only after finding
            // the current view in the list.
            return ViewManager.IsSameView(viewModel, viewModelList.First());
        }

        private static Boolean IsLastView(BaseViewModel viewModel, List<BaseViewModel> viewModelList)
        {
            return ViewManager.IsSameView(viewModel, viewModelList.Last());
        }
    }
}

/*
 * Window that shows whichever view the MainViewModel's ViewManager currently holds, placing it as
 * the only child of ContentGrid. When ViewManager raises PropertyChanged for "View", the new view
 * is marshalled to the grid's dispatcher thread and swapped in. Loading the window closes the
 * engine's splash screen, and closing it shuts down the window's dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class MainView : MainViewBase
    {
        public MainViewModel Model
        {
            get;
            set;
        }

        public MainView(MainViewModel model)
        {
            Model = model;
            // Other property names are ignored; only a change to "View" triggers a swap.
            Model.ViewManager.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "View")
                {
                    CurrentViewModelChanged(sender as ViewManager);
                }
            };
            this.DataContext = Model;
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        private void CurrentViewModelChanged( ViewManager viewManager )
        {
            if( viewManager.CurrentViewModel != null &&
                viewManager.CurrentViewModel.View != null )
            {
                // PropertyChanged may arrive on a non-UI thread; Invoke runs the swap
                // synchronously on the grid's dispatcher.
                if( this.ContentGrid.Dispatcher.CheckAccess() )
                {
                    this.UpdateCurrentViewModel(viewManager.CurrentViewModel.View);
                }
                else
                {
                    ContentGrid.Dispatcher.Invoke(() =>
                    {
                        UpdateCurrentViewModel(viewManager.CurrentViewModel.View);
                    });
                }
            }
        }

        private void UpdateCurrentViewModel( System.Windows.Controls.UserControl view )
        {
            // Remove all previous view model panels.
            this.ContentGrid.Children.Clear();

            // A null view leaves the grid empty.
            if( view != null )
            {
                this.ContentGrid.Children.Add(view); // The new view model.
            }
        }

        private void Background_MouseLeftButtonDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the user drag the window by pressing the left button on its background.
            this.DragMove();
        }

        private void Window_Loaded(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            Model.Engine.CloseSplashScreen();
        }

        private void Window_Closed(System.Object sender, System.EventArgs e)
        {
            // Ends the message loop of the dispatcher that owns this window.
            this.Dispatcher.InvokeShutdown();
        }
    }
}

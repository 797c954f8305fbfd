/*
 * Code-behind for the help page; the view model becomes the DataContext before
 * InitializeComponent, so markup bindings resolve against it.
 */
using System.Windows;
using System.Windows.Controls;

using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl
    {
        public HelpView(HelpViewModel model)
        {
            this.DataContext = model;
            InitializeComponent();
        }
    }
}

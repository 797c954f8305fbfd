/*
 * Code-behind for the license page; the view model becomes the DataContext before
 * InitializeComponent, so markup bindings resolve against it.
 */
using System.Windows;
using System.Windows.Controls;

using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for LicenseView.xaml
    /// </summary>
    public partial class LicenseView : UserControl
    {
        public LicenseView(LicenseViewModel model)
        {
            this.DataContext = model;
            InitializeComponent();
        }
    }
}

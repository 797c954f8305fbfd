/*
 * Code-behind for the intro page; the view model becomes the DataContext before
 * InitializeComponent, so markup bindings resolve against it.
 */
using System.Windows;
using System.Windows.Controls;

using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for IntroView.xaml
    /// </summary>
    public partial class IntroView : UserControl
    {
        public IntroView(IntroViewModel model)
        {
            this.DataContext = model;
            InitializeComponent();
        }
    }
}

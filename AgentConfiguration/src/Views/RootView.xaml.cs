/*
 * Code-behind for the root window, whose constructor loads the window's XAML layout through
 * InitializeComponent and adds no other logic.
 */
using System.Windows;
using System.Windows.Markup;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for RootView.xaml
    /// </summary>
    public partial class RootView : Window
    {
        public RootView()
        {
            InitializeComponent();
        }
    }
}

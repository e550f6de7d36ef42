/*
 * Code-behind for the registration user control, whose constructor loads its XAML layout and which
 * declares a hyperlink navigation handler with an empty body.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Navigation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for RegistrationView.xaml
    /// </summary>
    public partial class RegistrationView : UserControl
    {
        public RegistrationView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
        }
    }
}

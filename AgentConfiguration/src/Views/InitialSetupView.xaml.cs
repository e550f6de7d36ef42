using System.Windows.Controls;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for InitialSetupView.xaml: the first-run wizard, bound by name to
    /// InitialSetupViewModel (Status, Description, NextStep, GoConfiguration).
    /// </summary>
    public partial class InitialSetupView : UserControl
    {
        public InitialSetupView()
        {
            InitializeComponent();
        }
    }
}

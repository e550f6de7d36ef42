using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Window
    {
        /// <summary>
        /// The view's named controls are bound by Caliburn.Micro naming conventions.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml: switches between the communication and registration
    /// pages of MainViewModel, which hosts the current one in ActiveItem.
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}

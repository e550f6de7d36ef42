using System.Security;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Windows.Threading;
using Timer = System.Threading.Timer;
using TimerCallback = System.Threading.TimerCallback;
using System.Net.Http;
using System.Net.Http.Headers;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System.Net.NetworkInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for CommunicationView.xaml
    /// </summary>
    public partial class CommunicationView : UserControl
    {


        /// <summary>
        /// Caliburn.Micro binds controls to view-model members by their x:Name, such as TestServer
        /// or SaveSettings. Renaming a control in the XAML silently breaks its binding.
        /// </summary>
        public CommunicationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tells the view model which tab is shown (it loads the next configuration poll for the
        /// Configuration tab). Selection changes of controls inside the tabs bubble up here too.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == tabCtl)
            {
                (DataContext as ViewModels.CommunicationViewModel)?.OnTabItemChanged(tabCtl.SelectedIndex);
            }
        }


    }
}

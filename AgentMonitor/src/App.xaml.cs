using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor
{
    /// <summary>
    /// Interaction logic for App.xaml: the application resources hold the MEFBootstrapper, which
    /// shows the IShell window and the tray icon.
    /// </summary>
    public partial class App : Application
    {
    }
}

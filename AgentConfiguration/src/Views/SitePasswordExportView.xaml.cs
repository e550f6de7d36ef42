using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    /// <summary>
    /// Interaction logic for SitePasswordExportView.xaml: shows the site password
    /// (textBoxSitePassword) for /ExportSiteEncryptionKey.
    /// </summary>
    public partial class SitePasswordExportView : Window
    {
        public SitePasswordExportView()
        {
            InitializeComponent();
        }
    }
}

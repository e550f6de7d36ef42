/*
 * Code-behind for a details window built on CustomWindow; besides loading its XAML, its only
 * behaviour is closing itself when the close handler runs.
 */
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for PrinterDetail.xaml
    /// </summary>
    public partial class PrinterDetail : CustomWindow
    {
        public PrinterDetail()
        {
            InitializeComponent();
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

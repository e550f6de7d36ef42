/*
 * Code-behind of the main window. It clears the history list's selection after each binding
 * update, and a button refreshes the list's ListCollectionView on demand.
 */
using System.Windows;
using System.Windows.Data;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        public MainView()
        {
            this.InitializeComponent();
        }

        private void historyList_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            // Setting the index to -1 leaves no row selected after the bound data changes.
            this.historyList.SelectedIndex = -1;
        }

        private void RefreshTaskHistory_Click(object sender, RoutedEventArgs e)
        {
            var grp = this.historyList.ItemsSource as ListCollectionView;
            grp.Refresh();
        }
    }
}

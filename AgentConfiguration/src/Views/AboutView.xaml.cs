/*
 * Code-behind for the About window; the constructor only loads the window's XAML layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            // Set-up dialog fields
            InitializeComponent();
        }
    }
}

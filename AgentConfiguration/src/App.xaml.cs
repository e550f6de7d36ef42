/*
 * Starts the WPF application and, once the XAML resources are loaded, replaces the setup title
 * gradient with a brand-specific brush for two known product brands; any other brand keeps the
 * XAML default.
 */
using System.Configuration;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Must run before the brand check, because the brand gradients are read from the
            // resources it loads.
            this.InitializeComponent();

            if (BrandingHelper.ProductBrand == "Evritro")
            {
                Resources["InitialSetupTitleGradient"] = Resources["MariGoldInitialSetupTitleGradient"];
            }
            else if (BrandingHelper.ProductBrand == "DradeVio")
            {
                Resources["InitialSetupTitleGradient"] = Resources["KMInitialSetupTitleGradient"];
            }

        }
    }
}

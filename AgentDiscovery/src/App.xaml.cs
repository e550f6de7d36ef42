/*
 * Sets up the application at startup by pointing resource string lookups at the current culture
 * and, for one product brand, replacing three shared style resources with their alternate entries.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Resource strings are resolved against the current culture.
            ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties.Resources.Culture = System.Globalization.CultureInfo.CurrentCulture;

            if (BrandingHelper.ProductBrand == "Evritro")
            {
                // Each key is overwritten with its alternate entry, so later lookups by these keys
                // get the alternate styling.
                this.Resources["HeaderGradient"] = this.Resources["MariGoldHeaderGradient"];
                this.Resources["BlueButtonGradient"] = this.Resources["MariGoldButtonGradient"];
                this.Resources["BlueRibbon"] = this.Resources["MariGoldRibbon"];
            }
        }
    }
}

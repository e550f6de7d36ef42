using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;
using System;
using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow : Controls.CustomWindow
    {
        public InfoWindow()
        {
            InitializeComponent();
            ProductDesc.Content = BrandingHelper.GetBrandedName(Properties.Resources.Caption_MainWindow);

            // InfoAbout is a format string whose {0} receives the branded caption.
            this.Title = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                Properties.Resources.InfoAbout,
                                BrandingHelper.GetBrandedName(Properties.Resources.Caption_MainWindow));
            
            this.LabelProductName.Content = BrandingHelper.ProductName;
            this.LabelProductVersion.Content = string.Format("{0}: {1}", Properties.Resources.UIVersionText, AgentConfiguration.Instance.Product.Version);
            this.LabelCopyright.Content = BrandingHelper.Copyright;
            this.LabelCallout.Content = BrandingHelper.PoweredByString;
        }

        /// <summary>
        /// Writes the registration label, a colon and the name; a null name shows the InfoUnknown
        /// resource instead, while an empty string is shown as is.
        /// </summary>
        public void SetCustomerName(string name)
        {
            this.LabelLicenseTo.Content = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                          "{0}: {1}",
                                                          Properties.Resources.UIRegisterText,
                                                          name ?? Properties.Resources.InfoUnknown);            
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

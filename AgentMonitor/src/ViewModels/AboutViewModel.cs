using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources;
using System.Globalization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.ViewModels
{
    /// <summary>
    /// Dialog model for the About box; the registered customer name is cached and only looked up
    /// again while it is still unknown.
    /// </summary>
    internal sealed class AboutViewModel : Screen
    {
        private string CustomerName;

        public AboutViewModel()
        {
            // Invariant culture keeps the title format fixed whatever the UI language is.
            this.DisplayName = string.Format(CultureInfo.InvariantCulture, "About {0}", this.ApplicationName);
            this.UpdateCustomerName();
        }

        public void CloseDialog()
        {
            this.TryClose();
        }

        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return BrandingHelper.GetBrandedName(Strings.ApplicationTitle);
            }
        }
        /// <summary>
        /// Gets the title of the product.
        /// </summary>
        public string Description
        {
            get
            {
                return BrandingHelper.Title;
            }
        }
        /// <summary>
        /// Gets the product name.
        /// </summary>
        public string ProductName
        {
            get
            {
                return BrandingHelper.ProductName;
            }
        }

        /// <summary>
        /// Gets the custom call out.
        /// </summary>
        public string Callout
        {
            get
            {
                return BrandingHelper.PoweredByString;
            }
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        public string ProductVersion
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Version: {0}", AgentConfiguration.Instance.Product.Version);
            }
        }

        /// <summary>
        /// Gets the copyright string.
        /// </summary>
        public string Copyright
        {
            get
            {
                return BrandingHelper.Copyright;
            }
        }

        /// <summary>
        /// Gets the license to string.
        /// </summary>
        public string LicenseTo
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Registered to: {0}", this.CustomerName);
            }
        }

        /// <summary>
        /// Updates the name of the customer.
        /// </summary>
        public void UpdateCustomerName()
        {
            // Registration data is read again only while the name is empty, null or the literal
            // "<Not Registered>". Once a real name is known it is kept and never re-read during
            // this instance's life.
            if (string.IsNullOrEmpty(this.CustomerName) || this.CustomerName.Equals("<Not Registered>"))
            {
                // A new AgentRegistration is built on each lookup, and PrepareForRegistration must
                // run before CustomerName is read.
                AgentRegistration ar = new AgentRegistration();
                ar.PrepareForRegistration();

                this.CustomerName = ar.CustomerName;
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System.ComponentModel.Composition;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
    /// <summary>
    /// Exported under its concrete type, so MEF importers ask for AboutViewModel itself rather than
    /// an interface.
    /// </summary>
    [Export(typeof(AboutViewModel))]
    internal sealed class AboutViewModel : Screen, IHandle<RegisterEvent>
    {
        [ImportingConstructor]
        public AboutViewModel(IEventAggregator events)
        {
            // Subscribing registers this instance as an IHandle<RegisterEvent> receiver; without
            // it Handle would never be called.
            events.Subscribe(this);
            DisplayName = string.Format(CultureInfo.InvariantCulture, "About {0}", ApplicationName); ;
            // Until a RegisterEvent arrives, LicenseTo reads "Registered to: " followed by the
            // unregistered resource text.
            this.CustomerName = Strings.UIUnregisteredText;
        }

        public void CloseDialog()
        {
            TryClose();
        }

        public void Handle(RegisterEvent message)
        {
            // CustomerName raises no change notification of its own, so LicenseTo, which is built
            // from it, must be raised explicitly for a bound view to refresh.
            CustomerName = message.CustomerName;
            NotifyOfPropertyChange(() => LicenseTo);
        }

        public string ApplicationName
        {
            get
            {
                return BrandingHelper.GetBrandedName(
                Strings.ApplicationTitle);
            }
        }
        public string Description
        {
            get
            {
                return BrandingHelper.Title;
            }
        }

        public string ProductName
        {
            get
            {
                return BrandingHelper.ProductName;
            }
        }

        public string Callout
        {
            get
            {
                return BrandingHelper.PoweredByString;
            }
        }

        public string ProductVersion
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Version: {0}", AgentConfiguration.Instance.Product.Version);
            }
        }

        public string Copyright
        {
            get
            {
                return BrandingHelper.Copyright;
            }
        }

        public string LicenseTo
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Registered to: {0}", CustomerName);
            }
        }

        public string CustomerName { get; set; }
    }
}

/*
 * Gathers printer asset data over SNMP. The constructor builds an SNMP configuration from the
 * agent settings and selects a data collector profile. GetInformationSnmp queries one address and
 * returns the profile's output as a key/value bag, and TransformToSnmp turns such a bag into an
 * Snmp contract object. SNMP initialization failures and unreachable devices surface as
 * InvalidOperationException.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Instrumentation.SNMP;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Utility.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace ElteLix.PrintAgent.Interop
{
    public class AssetManagement : IAssetManagement
    {
        /// <summary>
        /// Process-wide flag shared by every instance: 0 before the first query, 1 after it.
        /// </summary>
        private static int Initialized = 0;
        private IAssetDataCollectorProfile assetDataCollectorProfile;
        private PrintAgentSnmpConfiguration configuration;

        /// <summary>
        /// Settings are read here, through PrintAgentSnmpConfiguration, so later settings changes
        /// reach only instances created afterwards.
        /// </summary>
        public AssetManagement()
        {
            configuration = new PrintAgentSnmpConfiguration();
            assetDataCollectorProfile = AssetDataCollectorProfileFactory.Factory.Profile("GarnoDor");
        }

        public static bool InitializeSettings()
        {
            return SettingsManager.Instance.InitializeSettings();
        }

        public MemCache.Policy CachePolicy
        {
            get
            {
                // Falls back to Summary when the settings leave the policy null.
                return SettingsManager.Instance.Settings.CachePolicy ?? MemCache.Policy.Summary;
            }
        }

        public IKeyValueBag GetInformationSnmp(string networkAddress)
        {
            // Atomically sets the flag to 1 if it is still 0; the loop below polls every two
            // seconds while it holds any other value.
            Interlocked.CompareExchange(ref Initialized, 1, 0);

            while (Initialized != 1)
            {
                Log.Info("Asset Manager: Waiting for initialization to complete.");
                System.Threading.Thread.Sleep(2000);
            }

            // An address missing from PrinterIPs leaves printerName null, and it is passed on as
            // is.
            SettingsManager.Instance.PrinterIPs.TryGetValue(networkAddress, out string printerName);
            // Throws FormatException when the text is not an IP address.
            var ipAddress = IPAddress.Parse(networkAddress);

            var snmp = new SnmpManagerSystemMonitoring(configuration);

            try
            {
                snmp.Initialize();
            }
            catch(Exception ex)
            {
                // Rethrows with only the original message; the inner exception and its stack are
                // not attached.
                throw new InvalidOperationException(string.Format("SNMP error {0}", ex.Message));
            }

            var monitoringData = snmp.RetrieveDataFromSnmp(printerName, ipAddress, snmp.SnmpConfiguration.RequestTimeout);

            // No data from the address is reported as the device not being found.
            if (monitoringData.HasValue == false)
            {
                throw new InvalidOperationException($"Unable to find device at {ipAddress}");
            }

            var bag = assetDataCollectorProfile.Collect(monitoringData.Value.Data);
            return bag.AsKeyBag();
        }

        /// <summary>
        /// Each value is cast directly. A value of another type throws InvalidCastException, and a
        /// null for an int or double field throws NullReferenceException. A missing key fails as
        /// the bag's indexer does, which for KeyValueBag is KeyNotFoundException. IsLocalPort,
        /// PageCounterStale and PrinterTrayInfoUpdated are fixed to false, and Supplies and FaxAPDs
        /// to null. MCS is read from the ProductColor key.
        /// </summary>
        public static Snmp TransformToSnmp(IKeyValueBag bag)
        {
            return new Snmp
            {

                Manufacturer = (string)bag[KeyValueBagKeyNames.Manufacturer],
                PrinterModel = (string)bag[KeyValueBagKeyNames.PrinterModel],
                Uptime = (double)bag[KeyValueBagKeyNames.Uptime],
                PageCountTotal = (int)bag[KeyValueBagKeyNames.PageCounts],
                SerialNumber = (string)bag[KeyValueBagKeyNames.SerialNumber],
                Simplex = (int)bag[KeyValueBagKeyNames.Simplex],
                Duplex = (int)bag[KeyValueBagKeyNames.Duplex],
                Collated = (int)bag[KeyValueBagKeyNames.Collated],
                OutputLarge = (int)bag[KeyValueBagKeyNames.OutputLarge],
                Staples = (int)bag[KeyValueBagKeyNames.Staples],
                PrintColor = (int)bag[KeyValueBagKeyNames.PrintColor],
                PageCountDuplex = (int)bag[KeyValueBagKeyNames.PageCountsDuplex],
                PageCountImpressions = (int)bag[KeyValueBagKeyNames.PageCountsImpressions],
                PageCountA3 = (int)bag[KeyValueBagKeyNames.PagesCountA3],
                PageCountSimplex = (int)bag[KeyValueBagKeyNames.PageCountsSimplex],
                Faults = (IEnumerable<Fault>)bag[KeyValueBagKeyNames.Faults],
                MaxCopies = (int)bag[KeyValueBagKeyNames.MaxCopies],
                MCS = (string)bag[KeyValueBagKeyNames.ProductColor],
                Contact = (string)bag[KeyValueBagKeyNames.Contact],
                Location = (string)bag[KeyValueBagKeyNames.Location],
                AssetNumber = (string)bag[KeyValueBagKeyNames.AssetNumber],
                Hostname = (string)bag[KeyValueBagKeyNames.Hostname],
                FirmwareVersion = (string)bag[KeyValueBagKeyNames.FirmwareVersion],
                IsLocalPort = false,
                PageCounterStale = false,
                PrinterStatus = (string)bag[KeyValueBagKeyNames.PrinterStatus],
                AlertList = (List<Alert>)bag[KeyValueBagKeyNames.Alerts],
                SupplyInventory = (List<Supply>)bag[KeyValueBagKeyNames.SupplyInventory],
                SupplyMessages = (List<SupplyMessage>)bag[KeyValueBagKeyNames.SupplyMessages],
                PrinterTrayInfoUpdated = false,
                Supplies = null,
                GeneralAPDs = (List<Apd>)bag[KeyValueBagKeyNames.Apds],
                FaxAPDs = null,
                ServicedDatasource = (string)bag[KeyValueBagKeyNames.Source]

            };
        }
    }
}

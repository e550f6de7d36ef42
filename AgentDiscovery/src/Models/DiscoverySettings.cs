/*
 * Holds the editable discovery scan settings for the agent's UI: scalar SNMP and collection
 * options, plus observable lists of address ranges, SNMPv2 community strings and SNMPv3
 * configurations. Every property setter and list change goes through the overridden
 * FirePropertyChanged. That override clears the cached scan-time estimate, re-announces the three
 * estimate strings and sets SomethingChanged. The address count and the estimate text are computed
 * lazily and cached until that invalidation. Static helpers use one shared proxy to the local
 * agent service to refresh, load and upload settings, and GetServiceDiscoverySettings rebuilds an
 * instance from the first .tasks file in the product configuration folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ElteLix.AssetManagement.Library.IPAddressEnumeration;
using ElteLix.AssetManagement.Snmp;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models
{
    public class DiscoverySettings : NotifyPropertyChangedBase
    {
        private bool includeStatus;
        private int concurrencyLimit;
        private int pingDelay;
        private int timeoutInMilliseconds;
        private int retries;
        private int snmpPort;
        private bool runCollectionAfterDiscovery;
        private bool performHostnameLookup;
        /// <summary>
        /// Null means the estimate is stale: ScanEstimate recomputes it on the next read, and
        /// FirePropertyChanged sets it back to null.
        /// </summary>
        private string scanEstimate;
        private bool autoUploadScanResults;
        private bool autoUploadOptions;

        public DiscoverySettings()
        {
            concurrencyLimit = AssetManagement.Configuration.CollectionSettings.DefaultConcurrencyLimit;
            performHostnameLookup = true;
            autoUploadScanResults = true;
            autoUploadOptions = true;
            includeStatus = true;
            pingDelay = 20;
            retries = 3;
            snmpPort = 161;
            timeoutInMilliseconds = 2000;

            // These Repopulate calls also subscribe the collection handlers, because each one's
            // leading unsubscribe does nothing on a new object and its finally block attaches the
            // handler. Since they raise notifications, SomethingChanged is already true when
            // construction ends.
            RepopulateSnmpCommunities(new[] { "public" });
            // The starting ranges come from the local network adapters, so constructing an
            // instance queries the machine's adapters.
            RepopulateDiscoveryRange(AddressRange.GetIpRangesFromLocalAdaptors());
            RepopulateSnmpV3Configs(Array.Empty<SnmpV3Configuration>());
        }

        /// <summary>
        /// Copies the scalar options and refills this instance's own three collections from the
        /// source's current items, so later additions or removals on either object's lists don't
        /// show up in the other.
        /// </summary>
        public DiscoverySettings(DiscoverySettings copyFrom)
        {
            concurrencyLimit = copyFrom.ConcurrencyLimit;
            performHostnameLookup = copyFrom.PerformHostnameLookup;
            autoUploadScanResults = copyFrom.autoUploadScanResults;
            autoUploadOptions = copyFrom.autoUploadOptions;
            includeStatus = copyFrom.IncludeStatus;
            pingDelay = copyFrom.PingDelay;
            retries = copyFrom.Retries;
            snmpPort = copyFrom.SnmpPort;
            timeoutInMilliseconds = copyFrom.TimeoutInMilliseconds;

            RepopulateSnmpCommunities(copyFrom.SnmpCommunities);
            RepopulateDiscoveryRange(copyFrom.DiscoveryRanges);
            RepopulateSnmpV3Configs(copyFrom.SnmpV3Configurations);
        }

        /// <summary>
        /// One proxy is shared by all instances and by the static helpers.
        /// </summary>
        private static readonly AgentStatusServiceProxy StatusServiceProxy = new AgentStatusServiceProxy();

        /// <summary>
        /// -1 marks the count as not yet computed; GetAddressCount fills it and
        /// InvalidateDiscoveryAddressCount resets it.
        /// </summary>
        private int discoveryAddressCount = -1;

        public ObservableCollection<AddressRange> DiscoveryRanges 
        {
            get { return discoveryRanges; }
        }
        private readonly ObservableCollection<AddressRange> discoveryRanges = new ObservableCollection<AddressRange>();

        public ObservableCollection<string> SnmpCommunities 
        { 
            get { return snmpCommunities; }
        }
        private readonly ObservableCollection<string> snmpCommunities = new ObservableCollection<string>();

        public ObservableCollection<SnmpV3Configuration> SnmpV3Configurations
        {
            get { return snmpV3Configurations; }
        }
        private readonly ObservableCollection<SnmpV3Configuration> snmpV3Configurations = new ObservableCollection<SnmpV3Configuration>();

        public bool IncludeStatus
        {
            get { return includeStatus; }
            set
            {
                if (includeStatus == value)
                    return;

                includeStatus = value;
                FirePropertyChanged("IncludeStatus");
            }
        }

        public int ConcurrencyLimit
        {
            get { return concurrencyLimit; }
            set
            {
                if (concurrencyLimit == value)
                    return;

                concurrencyLimit = value;
                FirePropertyChanged("ConcurrencyLimit");
            }
        }

        public int PingDelay
        {
            get { return pingDelay; }
            set
            {
                if (pingDelay == value)
                    return;

                pingDelay = value;
                FirePropertyChanged("PingDelay");
            }
        }

        public int TimeoutInMilliseconds
        {
            get { return timeoutInMilliseconds; }
            set
            {
                if (timeoutInMilliseconds == value)
                    return;

                timeoutInMilliseconds = value;
                FirePropertyChanged("TimeoutInMilliseconds");
            }
        }

        public int Retries
        {
            get { return retries; }
            set
            {
                if (retries == value)
                    return;

                retries = value;
                FirePropertyChanged("Retries");
            }
        }

        public int SnmpPort
        {
            get { return snmpPort; }
            set
            {
                if (snmpPort == value)
                    return;

                snmpPort = value;
                FirePropertyChanged("SnmpPort");
            }
        }

        public bool RunCollectionAfterDiscovery
        {
            get { return runCollectionAfterDiscovery; }
            set
            {
                if (runCollectionAfterDiscovery == value)
                    return;

                runCollectionAfterDiscovery = value;
                FirePropertyChanged("RunCollectionAfterDiscovery");
            }
        }

        public bool PerformHostnameLookup
        {
            get { return performHostnameLookup; }
            set 
            {
                if (performHostnameLookup == value)
                    return;

                performHostnameLookup = value;
                FirePropertyChanged("PerformHostnameLookup");
            }
        }

        /// <summary>
        /// Lazily built duration text such as "2 hours", shared by the full and short estimate
        /// strings so EvaluateScanEstimate runs at most once per invalidation.
        /// </summary>
        private string ScanEstimate
        {
            get
            {
                if (scanEstimate == null)
                {
                    scanEstimate = EvaluateScanEstimate();
                }

                return scanEstimate;
            }
        }

        public bool AutoUploadScanResults
        {
            get { return autoUploadScanResults; }
            set
            {
                if (autoUploadScanResults == value)
                    return;

                autoUploadScanResults = value;
                FirePropertyChanged("AutoUploadScanResults");
            }
        }

        public bool AutoUploadOptions
        {
            get { return autoUploadOptions; }
            set
            {
                if (autoUploadOptions == value)
                    return;
                
                autoUploadOptions = value;
                FirePropertyChanged("AutoUploadOptions");
            }
        }

        public string ScanEstimateFull 
        {
            get { return string.Format(Resources.EstimateScanTimeFull, ScanEstimate); }
        }

        public string ScanEstimateShort
        {
            get { return string.Format(Resources.EstimateScanTimeShort, ScanEstimate); }
        }

        public string ScanEstimateTooltip
        {
            // The tooltip shows the address count from GetAddressCount, not the time estimate.
            get { return string.Format(Resources.EstimateScanTimeTooltip, GetAddressCount()); }
        }

        /// <summary>
        /// Set by every FirePropertyChanged call, including those from the Repopulate methods;
        /// nothing in this class sets it back to false.
        /// </summary>
        public bool SomethingChanged
        {
            get;
            set;
        }

        /// <summary>
        /// Only CheckIsLocalServiceRunning updates this, so it stays false until that method has
        /// been called.
        /// </summary>
        public bool IsLocalServiceRunning
        {
            get;
            private set;
        }

        /// <summary>
        /// Whatever name is passed, the cached estimate is cleared and the three estimate
        /// properties are announced. The base method is called directly for those three names so
        /// the calls don't loop back into this override.
        /// </summary>
        protected override void FirePropertyChanged(string propertyName)
        {
            base.FirePropertyChanged(propertyName);
            scanEstimate = null; // could check if the value has really changed, but it's probably not worth the hassle.
            base.FirePropertyChanged("ScanEstimateFull");
            base.FirePropertyChanged("ScanEstimateShort");
            base.FirePropertyChanged("ScanEstimateTooltip");
            SomethingChanged = true;
        }

        /// <summary>
        /// Handler for DiscoveryRanges.CollectionChanged. Resetting to -1 makes the next
        /// GetAddressCount recount, and the FirePropertyChanged call is what clears and
        /// re-announces the estimate; the name passed is not a public property and is raised as
        /// given.
        /// </summary>
        private void InvalidateDiscoveryAddressCount(object sender, EventArgs e)
        {
            discoveryAddressCount = -1;
            FirePropertyChanged("discoveryAddressCount");
        }

        /// <summary>
        /// The community handlers only route through FirePropertyChanged so that the estimate,
        /// which counts communities plus SNMPv3 configurations, is refreshed.
        /// </summary>
        private void OnCommunityItemChanged(object sender, EventArgs e)
        {
            FirePropertyChanged("communityCount");
        }

        private void OnSnmpV3ConfigurationItemChanged(object sender, EventArgs e)
        {
            FirePropertyChanged("communityCount");
        }

        private string EvaluateScanEstimate()
        {
            int addresses = GetAddressCount();

            // Each SNMPv2 community and each SNMPv3 configuration counts once, so two communities
            // and one SNMPv3 configuration give a CommunitiyCount of 3.
            ScanEstimation scanEstimation = new ScanEstimation
            {
                CommunitiyCount = SnmpCommunities.Count + SnmpV3Configurations.Count,
                IpCount = addresses,
                PingFrequency = PingDelay,
                RetryCount = Retries,
                TimeoutInMilliseconds = TimeoutInMilliseconds,
            };

            // Example: if GetEstimateSeconds returns 1800, the doubled 3600 seconds becomes "1
            // hour" in GetSignificantTimePart.
            int estimatedSeconds = scanEstimation.GetEstimateSeconds() * 2; // empiracally, 2 times the estimated value is the average

            return GetSignificantTimePart(estimatedSeconds);
        }

        /// <summary>
        /// Any exception from the call is read as "not running"; the outcome is stored in
        /// IsLocalServiceRunning and returned.
        /// </summary>
        public bool CheckIsLocalServiceRunning()
        {
            try
            {
                // tickle the agent service to see if it's responding, but we don't care what we get back, only that we can successfully connect.
                StatusServiceProxy.GetProxy().GetNextScheduleTime("");
                IsLocalServiceRunning = true;
            }
            catch
            {
                IsLocalServiceRunning = false;
            }

            return IsLocalServiceRunning;
        }

        public int GetAddressCount()
        {
            // Only ranges marked Verified and not AdhocEntry are counted. The cached value is
            // reset only when the DiscoveryRanges collection raises CollectionChanged or is
            // repopulated, so edits inside an existing range object don't reset it.
            if (discoveryAddressCount < 0)
            {
                
                var verifiedAddrs = DiscoveryRanges.Where(range => range.Verified && !range.AdhocEntry).ToList();

                // divide and conquer: let's calculate how many address are in the included ranges, how many and in the excluded ranges, and subtract.

                var includeRanges = verifiedAddrs
                    .Where(range => !range.ForExclusion)
                    .Select(range => new IPv4AddressRange(range.Start, range.End));

                var excludeRanges = verifiedAddrs
                    .Where(range => range.ForExclusion)
                    .Select(range => new IPv4AddressRange(range.Start, range.End));

                // The summed count is clamped to int.MaxValue (2147483647) before the cast to int,
                // so a larger total is reported as int.MaxValue.
                discoveryAddressCount = (int)Math.Min(IPv4AddressRange.Consolidate(includeRanges, excludeRanges).Sum(range => range.Count), int.MaxValue);
            }

            return discoveryAddressCount;
        }

        /// <summary>
        /// The handler is detached so the two index assignments don't each fire a notification; one
        /// FirePropertyChanged follows the swap. Other CollectionChanged subscribers, such as
        /// bindings, still see both Replace events. An out-of-range index throws from the indexer,
        /// and the finally block still reattaches the handler.
        /// </summary>
        public void SwapSnmpCommunities(int sourceIndex, int targetIndex)
        {
            snmpCommunities.CollectionChanged -= OnCommunityItemChanged;

            try
            {
                string sourceValue = snmpCommunities[sourceIndex];
                string targetValue = snmpCommunities[targetIndex];

                snmpCommunities[sourceIndex] = targetValue;
                snmpCommunities[targetIndex] = sourceValue;

                FirePropertyChanged("snmpCommunityCount");
            }
            finally
            {
                snmpCommunities.CollectionChanged += OnCommunityItemChanged;
            }
        }

        /// <summary>
        /// Same pattern as SwapSnmpCommunities, applied to the SNMPv3 list; it raises the same
        /// notification name.
        /// </summary>
        public void SwapSnmpV3Configurations(int sourceIndex, int targetIndex)
        {
            snmpV3Configurations.CollectionChanged -= OnSnmpV3ConfigurationItemChanged;

            try
            {
                SnmpV3Configuration sourceValue = snmpV3Configurations[sourceIndex];
                SnmpV3Configuration targetValue = snmpV3Configurations[targetIndex];

                snmpV3Configurations[sourceIndex] = targetValue;
                snmpV3Configurations[targetIndex] = sourceValue;

                FirePropertyChanged("snmpCommunityCount");
            }
            finally
            {
                snmpV3Configurations.CollectionChanged += OnSnmpV3ConfigurationItemChanged;
            }
        }

        /// <summary>
        /// Rounds half up in the largest unit that reaches one. Examples: 5400 s is 1.5 h and
        /// becomes "2 hours"; 3599 s is under an hour and 59.98 min rounds to "60 minutes"; 90 s
        /// becomes "2 minutes"; 45 s gives the less-than-one text with the singular minute unit.
        /// </summary>
        private static string GetSignificantTimePart(int seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);

            string text;
            
            if (span.TotalHours >= 1.0)
            {
                int hours = (int)(span.TotalHours +0.5); 
                // Exactly one hour gives (int)(1.0 + 0.5) = 1, which takes the singular word.
                text = string.Format("{0} {1}", hours, hours > 1 ? Resources.EstimateHourPlural : Resources.EstimateHourSingular);
            }
            else
            if (span.TotalMinutes >= 1.0)
            {
                int minutes = (int)(span.TotalMinutes +.5);
                text = string.Format("{0} {1}", minutes, minutes > 1 ? Resources.EstimateMinutePlural : Resources.EstimateMinuteSingular);
            }
            else
            {
                text = string.Format("{0} {1}", Resources.EstimateLessThanOne, Resources.EstimateMinuteSingular);
            }

            return text;
        }

        /// <summary>
        /// Replaces the whole list in one step, and a null argument throws before the list is
        /// touched. The handler is detached while clearing and adding, so the count is invalidated
        /// once rather than once per item. If enumerating items throws, the list is left partly
        /// filled, but the finally block still reattaches the handler.
        /// </summary>
        public void RepopulateDiscoveryRange(IEnumerable<AddressRange> items)
        {
            if (items == null)
                throw new ArgumentNullException(); // I think we can leave the param name blank, because we are no longer passing it through from the browse button handler.

            DiscoveryRanges.CollectionChanged -= InvalidateDiscoveryAddressCount;
            try
            {
                DiscoveryRanges.Clear();
                foreach (var item in items)
                {
                    DiscoveryRanges.Add(item);
                }

                InvalidateDiscoveryAddressCount(this, EventArgs.Empty);
            }
            finally
            {
                DiscoveryRanges.CollectionChanged += InvalidateDiscoveryAddressCount;
            }            
        }

        /// <summary>
        /// Same replace pattern for community strings; duplicates and empty strings are added as
        /// given.
        /// </summary>
        public void RepopulateSnmpCommunities(IEnumerable<string> items)
        {
            if (items == null)
                throw new ArgumentNullException();

            SnmpCommunities.CollectionChanged -= OnCommunityItemChanged;    
            try
            {
                SnmpCommunities.Clear();
                foreach (var item in items)
                {
                    SnmpCommunities.Add(item);
                }

                OnCommunityItemChanged(this, EventArgs.Empty);
            }
            finally
            {
                SnmpCommunities.CollectionChanged += OnCommunityItemChanged;
            }
        }

        /// <summary>
        /// Same replace pattern for SNMPv3 configurations; an empty sequence leaves the list empty
        /// and still triggers one notification.
        /// </summary>
        public void RepopulateSnmpV3Configs(IEnumerable<SnmpV3Configuration> items)
        {
            if (items == null)
                throw new ArgumentNullException();

            snmpV3Configurations.CollectionChanged -= OnSnmpV3ConfigurationItemChanged;    
            try
            {
                snmpV3Configurations.Clear();
                foreach (var item in items)
                {
                    snmpV3Configurations.Add(item);
                }

                OnSnmpV3ConfigurationItemChanged(this, EventArgs.Empty);
            }
            finally
            {
                snmpV3Configurations.CollectionChanged += OnSnmpV3ConfigurationItemChanged;
            }
        }

        /// <summary>
        /// Asks the running service to reload its configuration. Only EndpointNotFoundException is
        /// caught and logged; other errors reach the caller.
        /// </summary>
        public static void RefreshServiceDiscoveryConfiguration()
        {
            try
            {
                StatusServiceProxy.GetProxy().RefreshConfiguration();
            }
            catch (EndpointNotFoundException)
            {
                Logger.Log("[DiscoverySettings] Service not running. Falling back on last cached settings.");
            }
        }

        /// <summary>
        /// Never returns null: a null reply or an unreachable endpoint yields an empty list, each
        /// case logged. Other exceptions propagate.
        /// </summary>
        public static IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations()
        {
            IEnumerable<SnmpV3Configuration> result = null;
            try
            {
                result = StatusServiceProxy.GetProxy().GetSnmpV3Configurations();

                if (result == null)
                    Logger.Log("[DiscoverySettings] Service not able to return valid SNMPv3 settings.");
            }
            catch (EndpointNotFoundException)
            {
                Logger.Log("[DiscoverySettings] Service not running. No SNMPv3 settings available.");
            }

            return result ?? new List<SnmpV3Configuration>();
        }

        /// <summary>
        /// Returns null when the folder or a .tasks file is missing, when the file has no discovery
        /// configuration, or when any exception is thrown, which is logged. Only the first file
        /// that GetFiles returns is read.
        /// </summary>
        public static DiscoverySettings GetServiceDiscoverySettings()
        {
            try
            {
                // first instance is always used by application/service pairings.
                string taskPath = AgentConfiguration.Instance.Product.ConfigurationPath;
                string taskFile = Directory.Exists(taskPath) ? Directory.GetFiles(taskPath, "*.tasks").FirstOrDefault() : null;
                if (taskFile != null)
                {
                    var task = Utility.LoadFromFile<Tasks>(taskFile, false);
                    if (task.Discovery?.Configuration != null)
                    {
                        var config = task.Discovery.Configuration;
                        // Starts from the constructor defaults, so any section missing from the
                        // file keeps them: with no Snmp section the community list stays "public"
                        // and the port stays 161.
                        var settings = new DiscoverySettings();

                        // A missing ScanRanges array yields an empty range list. Any exception
                        // from the AddressRange constructor is caught below and makes the method
                        // return null.
                        settings.RepopulateDiscoveryRange((config.ScanRanges ?? Array.Empty<string>()).Select(range => new AddressRange(range, false)));
                        if (config.Settings != null)
                        {
                            settings.RunCollectionAfterDiscovery = config.Settings.RunCollectionAfterDiscovery;
                            if (config.Settings.Snmp != null)
                            {
                                var snmpSettings = config.Settings.Snmp;
                                // Example: if Communities is null or empty and DefaultCommunity is
                                // "private", the list becomes just "private"; if both are empty,
                                // the community list is emptied.
                                var communities = (snmpSettings.Communities ?? Enumerable.Empty<string>()).ToArray();
                                if (communities.Length == 0 && !string.IsNullOrEmpty(snmpSettings.DefaultCommunity))
                                {
                                    communities = new[] { snmpSettings.DefaultCommunity }; // because every so often we get scan files with only the default community stored, but no `communities` collection
                                }

                                settings.RepopulateSnmpCommunities(communities);
                                settings.SnmpPort = snmpSettings.DefaultPort;
                                settings.PingDelay = snmpSettings.PingFrequency;
                                settings.TimeoutInMilliseconds = snmpSettings.RequestTimeout;
                                settings.Retries = snmpSettings.RequestRetries;
                            }

                            if (config.Settings.Collection != null)
                            {
                                var collectionSettings = config.Settings.Collection;
                                settings.ConcurrencyLimit = collectionSettings.ConcurrencyLimit;
                                // The file stores the negated flag, so DisableHostnameLookup true
                                // turns PerformHostnameLookup off; UploadSettingsToServer negates
                                // it back.
                                settings.PerformHostnameLookup = !collectionSettings.DisableHostnameLookup;
                            }
                        }

                        return settings;
                    }
                }
            }
            catch (Exception x)
            {
                Logger.LogError(x, "[DiscoverySettings] Failed to load discovery settings from service task file.");
            }

            return null;
        }

        /// <summary>
        /// The field mapping mirrors GetServiceDiscoverySettings, and the two auto-upload flags and
        /// IncludeStatus are not part of the payload. Communities receives the live SnmpCommunities
        /// collection, while each SNMPv3 configuration first goes through its Copy method.
        /// </summary>
        public void UploadSettingsToServer()
        {
            Logger.Log("[DiscoverySettings] Uploading discovery settings to server...");
            
            var discoveryConfig = new DiscoveryConfiguration
            {
                ScanRanges = discoveryRanges.Select(r => r.ToString()).ToArray(),
                Settings = new Contracts.TaskActions.Configuration.DiscoverySettings
                {
                    Collection = new CollectionSettings
                    {
                        ConcurrencyLimit = concurrencyLimit,
                        DisableHostnameLookup = !performHostnameLookup,
                    },
                    RunCollectionAfterDiscovery = runCollectionAfterDiscovery,
                    Snmp = new DiscoverySnmpSettings
                    {
                        Communities = SnmpCommunities,
                        DefaultPort = snmpPort,
                        PingFrequency = pingDelay,
                        RequestRetries = retries,
                        RequestTimeout = timeoutInMilliseconds,
                    },
                    ResultPosting = null, // we are not modifying the autoUploadResults settings from this screen yet
                },
            };

            var snmpV3Configurations = SnmpV3Configurations.Select(x => x.Copy()).ToArray();

            try
            {
                StatusServiceProxy.GetProxy().UploadDiscoveryConfiguration(discoveryConfig, snmpV3Configurations);
            }
            catch (CommunicationException ex)
            {
                if (ex is EndpointNotFoundException)
                {
                    throw new EndpointNotFoundException("Local service is not running.");
                }
                else
                {
                    throw new CommunicationException("Local service returned an error. " + ex.Message);
                }
            }
        }
    }
}

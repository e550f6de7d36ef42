/*
 * Loads the device monitor settings from the registry and reloads them whenever the shared
 * settings manager raises SettingsChanged, exposing them read-only through
 * IDeviceMonitorConfiguration. ReadSettings overwrites the fields one at a time, so a reader on
 * another thread can see values change between polls. A missing value falls back to the matching
 * constant at the bottom. Two clamps keep the query rate and the default print time from falling
 * below their minimums.
 */
using System;
using System.Collections.Generic;

using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Collectors;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;
using Microsoft.Win32;

namespace ElteLix.PrintAgent.DeviceMonitoring {
   public sealed class DeviceMonitorConfiguration : IDeviceMonitorConfiguration {
      public DeviceMonitorConfiguration() {
         ReadSettings();
         // Subscribing only after the first read means the fields are filled before any reload can
         // run.
         SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
      }

      private void ReadSettings() {
         // Only the stored value 1 enables monitoring. The default 0, or any other integer, leaves
         // it off.
         enabled = ((int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "Enabled", 0) == 1);

         // The default of 1 is Passive in the enum order Disabled=0, Passive=1, Active=2. Disabled
         // or an out-of-range number leaves both mode flags false.
         RunMode runMode = (RunMode)(int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "RunMode", 1);

         activeMode = (runMode == RunMode.Active);
         passiveMode = (runMode == RunMode.Passive);

         // Entries are split on ';' and trimmed, so " public ; x" becomes "public" and "x". The
         // whole list is handed to the SNMP status query.
         commnities = Array.ConvertAll(((string)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "SnmpCommunities", "public;EvritroPrint1;EvritroPrint2;EvritroPrint3")).Split(';'), a => a.Trim());

         // 161 is the standard SNMP agent port.
         port = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "SnmpPort", 161);
         requestTimeout = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "SnmpRequestTimeout", 5000);
         overrideDeviceIpAddress = (string)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "OverrideDeviceIpAddress", null);
         minSnmpQueryRate = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "MinSnmpQueryRate", DefaultMinSnmpQueryRate);
         snmpQueryRate = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "SnmpQueryRate", DefaultSnmpQueryRate);
         // The polling loop waits this many milliseconds between rounds. A stored rate of 50 with
         // a minimum of 100 becomes 100, and because the minimum is itself read from the registry,
         // lowering it there lowers the floor too.
         if (snmpQueryRate < MinSnmpQueryRate) {
            snmpQueryRate = MinSnmpQueryRate;
         }

         // Read from the separate page counting key, not the device monitor key.
         replacePageCountLowerThreshold = (int)RegistryOperations.ReadRegistryValue(RegKeyNamePageCounter, "ReplacePageCountLowerThreshold", DefaultReplacePageCountLowerThreshold);
         // Stored as whole seconds and converted to TimeSpan, so the max default of 600 gives ten
         // minutes.
         defaultEstimatedPrintTime = TimeSpan.FromSeconds((int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "DefaultEstimatedPrintTime", DefaultDefaultEstimatedPrintTime));
         maxEstimatedPrintTime = TimeSpan.FromSeconds((int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "MaxEstimatedPrintTime", DefaultMaxEstimatedPrintTime));
         minEstimatedPrintTime = TimeSpan.FromSeconds((int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "MinEstimatedPrintTime", DefaultMinEstimatedPrintTime));
         // A stored default of 30 s with a minimum of 60 s becomes 60 s.
         if (defaultEstimatedPrintTime < minEstimatedPrintTime) {
            defaultEstimatedPrintTime = minEstimatedPrintTime;
         }
         defaultPpm = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "DefaultPagesPerMinute", DefaultDefaultPpm);
         // The number of idle polls in a row after which the manager fails a job that never
         // finished; the default is 3.
         consecutiveIdlesBeforeFinishedPrinting = (int)RegistryOperations.ReadRegistryValue(RegKeyNameDeviceMonitor, "ConsecutiveIdlesBeforeFinishedPrinting", DefaultConsecutiveIdlesBeforeFinishedPrinting);
      }

      private void OnSettingsChanged(object sender, EventArgs e) {
         ReadSettings();
      }

      public bool Enabled {
         get {
            return enabled;
         }
      }

      public bool ActiveMode {
         get {
            return activeMode;
         }
      }

      public bool PassiveMode {
         get {
            return passiveMode;
         }
      }

      public IEnumerable<string> Commnities {
         get {
            return commnities;
         }
      }

      public int Port {
         get {
            return port;
         }
      }

      public int RequestTimeout {
         get {
            return requestTimeout;
         }
      }

      public string OverrideDeviceIpAddress {
         get {
            return overrideDeviceIpAddress;
         }
      }

      public int SnmpQueryRate {
         get {
            return snmpQueryRate;
         }
      }

      public int MinSnmpQueryRate {
         get {
            return minSnmpQueryRate;
         }
      }

      public int ReplacePageCountLowerThreshold {
         get {
            return replacePageCountLowerThreshold;
         }
      }

      public TimeSpan DefaultEstimatedPrintTime {
         get {
            return defaultEstimatedPrintTime;
         }
      }

      public TimeSpan MaxEstimatedPrintTime {
         get {
            return maxEstimatedPrintTime;
         }
      }

      public TimeSpan MinEstimatedPrintTime {
         get {
            return minEstimatedPrintTime;
         }
      }

      public int DefaultPpm {
         get {
            return defaultPpm;
         }
      }

      public int ConsecutiveIdlesBeforeFinishedPrinting {
         get {
            return consecutiveIdlesBeforeFinishedPrinting;
         }
      }

      /// <summary>
      /// The values are stored in the registry as integers, so the order of these members fixes
      /// their meaning.
      /// </summary>
      public enum RunMode {
         Disabled, Passive, Active
      }

      private bool enabled;
      private bool activeMode;
      private bool passiveMode;
      private IEnumerable<string> commnities;
      private int port;
      private int requestTimeout;
      private int snmpQueryRate;
      private int minSnmpQueryRate;
      private int replacePageCountLowerThreshold;
      private TimeSpan defaultEstimatedPrintTime;
      private TimeSpan maxEstimatedPrintTime;
      private TimeSpan minEstimatedPrintTime;
      private int defaultPpm;
      public string overrideDeviceIpAddress;
      private int consecutiveIdlesBeforeFinishedPrinting;

      private const string RegKeyNameDeviceMonitor = @"SOFTWARE\ElteLix\PrintAgent\DeviceMonitor";
      private const string RegKeyNamePageCounter = @"SOFTWARE\ElteLix\PageCounting";
      /// <summary>
      /// Milliseconds, as used for the polling loop's wait.
      /// </summary>
      private const int DefaultSnmpQueryRate = 1000;
      private const int DefaultMinSnmpQueryRate = 100;
      private const int DefaultReplacePageCountLowerThreshold = 1000;
      private const int DefaultDefaultEstimatedPrintTime = 60;
      private const int DefaultMinEstimatedPrintTime = 60;
      private const int DefaultMaxEstimatedPrintTime = 600;
      private const int DefaultDefaultPpm = 30;
      private const int DefaultConsecutiveIdlesBeforeFinishedPrinting = 3;
   }
}

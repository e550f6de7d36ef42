/*
 * Holds the per-printer state that DeviceMonitoringManager reads and rewrites on each SNMP poll.
 * This includes the last life counts seen, the job being watched, the SNMP failure tally and the
 * run of idle polls. Both life counts start at -1, which the manager reads as no reading yet.
 */
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Collectors;
using ElteLix.Library;

namespace ElteLix.PrintAgent.DeviceMonitoring {
   public class Device {
      public Device(string printerName, string ipAddress) {
         PrinterName = printerName;
         IpAddress = ipAddress;
         DeviceState = DeviceState.Unknown;
         LastLifeCount = -1;
         LastIdleLifeCount = -1;
         JobMonitoring = null;
         QueryRunning = false;
         SnmpAvailable = false;
         // Counts idle polls in a row; printing or warming up resets it, and nonzero values also make diagnostics be
         // included.
         ConsecutiveIdlesCount = 0;
      }

      /// <summary>
      /// True while a Job is attached. In active mode the polling loop queries only devices for
      /// which this holds.
      /// </summary>
      public bool IsMonitoringJob() {
         return (JobMonitoring != null);
      }

      public string PrinterName {
         get; set;
      }

      public string IpAddress {
         get; set;
      }

      public DeviceState DeviceState {
         get; set;
      }

      public int LastLifeCount {
         get; set;
      }

      public int LastIdleLifeCount {
         get; set;
      }

      public Job JobMonitoring {
         get; set;
      }

      public bool QueryRunning {
         get; set;
      }

      public int SnmpFailureCount {
         get; set;
      }

      public bool SnmpAvailable {
         get; set;
      }

      public int ConsecutiveIdlesCount {
         get; set;
      }
   }
}

// What DeviceMonitoringManager calls on the device monitor's tallies.
using System.Collections.Generic;
using System.Threading;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.DeviceMonitoring {
   /// <summary>
   /// Job id under which pages printed without a monitored job are counted.
   /// </summary>
   public static class NonGuid {
      public const string Unprompted = "Unprompted";
   }

   /// <summary>
   /// Pages printed since the last maintenance and the monitoring results. The job application store of
   /// pages-per-minute values and printer maintenance mode are kept by nothing in this agent, so it answers
   /// "none stored" (Int32.MaxValue / 0 / false), as the manager reads them.
   /// </summary>
   public sealed class DeviceMonitorCollector {
      public const string Fail = "Fail";

      public static DeviceMonitorCollector Instance { get; } = new DeviceMonitorCollector();

      public void IncrementPageCountSinceLastMaintenance(string jobGuid, int count) {
         var total = Interlocked.Add(ref pageCountSinceLastMaintenance, count);
         Logger.Log("[DeviceMonitorCollector] {0} page(s) for {1}; {2} since last maintenance", count, jobGuid, total);
      }

      public void SetMonitorResults(string result) {
         lock (results) {
            results.TryGetValue(result, out var count);
            results[result] = count + 1;
         }
      }

      public int GetMaxAppPagesPerMinute(string jobGuid) {
         return int.MaxValue;
      }

      public int GetNextJobEstimatedPagesPerMinute(string device, string jobGuid) {
         return 0;
      }

      public bool IsPrinterInMaintenance(string printerName) {
         return false;
      }

      private int pageCountSinceLastMaintenance;
      private readonly Dictionary<string, int> results = new Dictionary<string, int>();
   }
}

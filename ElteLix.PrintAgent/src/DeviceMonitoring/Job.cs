/*
 * Tracks one print job that DeviceMonitoringManager watches on a Device: its state, the counter's
 * page count, the life counts seen on the printer and the final result. PageCounterCount starts at
 * -1, which AwaitingPageCounterCount reads as no count assigned yet. SpoolTime is taken at
 * construction and drives the stale-job and print-rate checks.
 */
using System;

using ElteLix.AssetManagement.Collectors;
using ElteLix.Library;

namespace ElteLix.PrintAgent.DeviceMonitoring {
   public class Job {
      public Job(string jobGuid, Device device) {
         JobGuid = jobGuid;
         Device = device;
         JobState = JobState.Unknown;
         AbortMonitoring = false;
         PageCounterCount = -1;
         InitialLifeCount = -1;
         FinalLifeCount = -1;
         MonitorResult = MonitorResult.Unknown;
         SpoolTime = DateTime.Now;
      }

      public bool IsPrinting() {
         return (JobState == JobState.Printing);
      }

      public bool AbortMonitoring {
         get; set;
      }

      public string JobGuid {
         get; set;
      }

      public JobState JobState {
         get; set;
      }

      public Device Device {
         get; set;
      }

      public bool AwaitingPageCounterCount {
         get {
            return PageCounterCount == -1;
         }
      }

      public int PageCounterCount {
         get; set;
      }

      public int InitialLifeCount {
         get; set;
      }

      public int FinalLifeCount {
         get; set;
      }

      public int MonitoredCount {
         get; set;
      }

      public DateTime SpoolTime {
         get; set;
      }

      public MonitorResult MonitorResult {
         get; set;
      }
   }
}

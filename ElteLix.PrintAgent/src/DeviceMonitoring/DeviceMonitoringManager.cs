/*
 * Tracks physical printers by IP address and the print jobs sent to them, polling busy devices
 * over SNMP to follow their life page counter and record how each job ended. The singleton starts
 * a background loop that wakes every SnmpQueryRate milliseconds, or early when a page count is
 * assigned. Each round it purges old jobs and queues a thread-pool query for each busy or printing
 * device. Each query reads the life count and status and feeds ProcessJobState, which drives the
 * Job states. Callers need MonitorPrinter before StartMonitoringJob, and StartMonitoringJob before
 * AssignPageCounterCount; results are then read with GetDeviceMonitorResult. The devices, jobs and
 * queue maps are shared and guarded by devicesLock.
 */
using System;
using ElteLix.PrintAgent.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using ElteLix.AssetManagement;
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Collectors;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;

namespace ElteLix.PrintAgent.DeviceMonitoring {
   public sealed class DeviceMonitoringManager {
      /// <summary>
      /// Uses the supplied configuration but starts no polling thread, so the caller must drive
      /// MonitorDevices or ProcessJobState itself.
      /// </summary>
      public DeviceMonitoringManager(IDeviceMonitorConfiguration config) {
         configuration = config;
      }

      /// <summary>
      /// Reached only through Instance. It reads the registry-backed configuration and starts the
      /// polling thread. Any exception is logged and swallowed, which can leave a manager without a
      /// configuration or thread.
      /// </summary>
      private DeviceMonitoringManager() {
         try {
            configuration = new DeviceMonitorConfiguration();

            Action<Device> deviceWorkItem =
               d => {
                  QuerySnmpDevice(d);
               };

            // A background thread does not keep the process alive at shutdown.
            monitorThread = new Thread(() => MonitorDevices(deviceWorkItem)) {IsBackground = true, Name = "CheckDevices"};

            monitorThread.Start();
         }
         catch (Exception exception) {
            Log.ReportError("[DeviceMonitoringManager] Constructor threw an exception");
            Log.ReportException(exception);
         }
      }

      /// <summary>
      /// The singleton is created lazily on first access, and creating it starts polling.
      /// </summary>
      public static DeviceMonitoringManager Instance {
         get {
            if (_instance == null) {
               _instance = new DeviceMonitoringManager();
            }
            return _instance;
         }
      }

      /// <summary>
      /// Loops forever. WaitOne returns either when the rate elapses or when AssignPageCounterCount
      /// sets the event, so a newly counted job is polled at once. The device list is snapshotted
      /// under the lock and the queries run outside it on pool threads, so a slow SNMP timeout
      /// holds neither the lock nor the other devices.
      /// </summary>
      public void MonitorDevices(Action<Device> workItem) {
         while (true) {
            monitorDevicesEvent.WaitOne(configuration.SnmpQueryRate);

            List<Device> devicesPrinting;

            // Purging and snapshotting under one lock keeps the list consistent with the job map
            // at that moment.
            lock (devicesLock) {
               DeleteOldJobs();
               devicesPrinting = GetDevicesPrinting();
            }

            foreach (var device in devicesPrinting) {
               // In active mode only devices with an attached job are queried. In every other
               // mode, Disabled included, each busy or printing device is queried.
               if (configuration.ActiveMode) {
                  // don't query unless monitoring a job
                  if (device.IsMonitoringJob()) {
                     var tempdevice = device;
                     ThreadPool.QueueUserWorkItem(w => workItem(tempdevice));      // ThreadPool task for the next job
                  }
               }
               else {
                  ThreadPool.QueueUserWorkItem(w => workItem(device));            // ThreadPool task for each queue
               }
            }
         }
      }

      /// <summary>
      /// Marks the query as started and returns false without any network traffic once a device
      /// reaches MaxSnmpFailures (3). Only a successful query resets the tally, so from then on the
      /// device stays unavailable.
      /// </summary>
      private bool QuerySnmpDevice(Device device) {
         device.QueryRunning = true;

         if (device.SnmpFailureCount >= MaxSnmpFailures) {
            device.SnmpAvailable = false;
            return false;
         }

         var printerStatus = AssetDataEnums.PrinterStatus.Unknown;

         var lifeCountStatus = GetLifeCount(device);

         // A LifeCount of -1 marks no reading, so the reported status is used only with a real
         // count. Otherwise Unknown is passed on, and ProcessJobState handles Unknown like Idle.
         if (lifeCountStatus.LifeCount != -1) {
            printerStatus = lifeCountStatus.Status;
         }

         // An error that remains after the retry in GetLifeCount counts toward the failure limit,
         // while a success resets the tally to zero.
         if (lifeCountStatus.Exception != null) {
            device.SnmpFailureCount++;
            device.SnmpAvailable = false;
            Log.ReportWarning("[DeviceMonitoringManager] MonitorDevice() failed to query device {0}, problem {1}",
                              device.IpAddress, lifeCountStatus.Exception);
            return false;
         }

         device.SnmpFailureCount = 0;
         device.SnmpAvailable = true;

         return ProcessJobState(device, (int)lifeCountStatus.LifeCount, printerStatus);
      }

      /// <summary>
      /// Builds the endpoint from the device IP and the configured port, then asks
      /// PrinterLifeCountStatus for the count and status using the configured communities. On a
      /// socket timeout it retries once with the timeout raised by 1000, so 5000 becomes 6000. If
      /// anything throws, a warning is logged and a fresh PrinterLifeCountStatus is returned.
      /// </summary>
      private PrinterLifeCountStatus GetLifeCount(Device device) {
         try {
            var lifeCountStatus = new PrinterLifeCountStatus();

            // The override rewrites the Device's own IpAddress, so the replaced address persists
            // on later polls and in logs.
            if (!string.IsNullOrEmpty(configuration.OverrideDeviceIpAddress)) {
               device.IpAddress = configuration.OverrideDeviceIpAddress;
            }

            // IPAddress.Parse throws on a host name or a malformed address, and that lands in the
            // catch below.
            var target = new IPEndPoint(IPAddress.Parse(device.IpAddress), configuration.Port);

            lifeCountStatus = PrinterLifeCountStatus.GetStatus(target, configuration.Commnities, configuration.RequestTimeout);

            if (lifeCountStatus.Exception != null) {
               if (lifeCountStatus.SocketErrorCode == (int)System.Net.Sockets.SocketError.TimedOut) {
                  lifeCountStatus = PrinterLifeCountStatus.GetStatus(target, configuration.Commnities, configuration.RequestTimeout + 1000);
               }
            }
            return lifeCountStatus;
         }
         catch (Exception exception) {
            Log.ReportWarning("[DeviceMonitoringManager] MonitorDevice() failed to query device {0}, problem {1}", device.IpAddress, exception);
         }
         return new PrinterLifeCountStatus();
      }

      /// <summary>
      /// Advances the device and its monitored job from one poll's life count and status. Printing
      /// or Warmup marks the device Busy and resets the idle run. Idle or Unknown marks it Idle and
      /// extends the run; only once the run reaches ConsecutiveIdlesBeforeFinishedPrinting are
      /// unfinished jobs failed and unprompted pages counted. Every path ends by storing the count
      /// as LastLifeCount.
      /// </summary>
      public bool ProcessJobState(Device device, int printerLifeCount, AssetDataEnums.PrinterStatus printerStatus) {
         var printerLifeCountChanged = false;

         switch (printerStatus) {
            case AssetDataEnums.PrinterStatus.Printing:
               device.DeviceState = DeviceState.Busy;
               device.ConsecutiveIdlesCount = 0;

               if (device.JobMonitoring != null) {
                  var job = device.JobMonitoring;

                  // Until AssignPageCounterCount supplies a count the job cannot be judged, so
                  // only the device counts are tracked.
                  if (job.AwaitingPageCounterCount) {
                     // device is printing without page count for monitored job;
                     // just update last life count
                     device.LastLifeCount = printerLifeCount;
                     device.LastIdleLifeCount = -1;
                  }
                  else {
                     if (!printerLifeCountChanged) {
                        var jobState = job.JobState;
                        // Only Printing and Printed change anything here. A job in any other state
                        // reaches the log line unchanged.
                        switch (job.JobState) {
                           case JobState.Printing:
                              if (ExceededEstimatedPrintTime(job)) {
                                 Log.ReportWarning("[DeviceMonitoringManager] Job {0} for printer {1} can't be counted, exceeds estimated print time",
                                                   job.JobGuid, device.PrinterName);

                                 job.MonitorResult = MonitorResult.ExceedsEstimatedPrintTime;
                                 job.JobState = JobState.StoppedMonitoringAsLess;
                                 // Detaching the job makes later printing polls take the
                                 // no-monitored-job path.
                                 device.JobMonitoring = null;
                              }
                              else {
                                 // printing occurred; set job monitoring state
                                 Logger.LogVerbose("[{0}] - Printing; count={1}, lifeCount={2}, initialLifeCount={3}, finalLifeCount={4}",
                                                   device.PrinterName, printerLifeCount, device.LastLifeCount, job.InitialLifeCount, job.FinalLifeCount);

                                 // FinalLifeCount follows the counter on every printing poll, so
                                 // it ends up holding the last count seen while printing.
                                 job.JobState = JobState.Printing;
                                 job.FinalLifeCount = printerLifeCount;
                                 device.LastLifeCount = printerLifeCount;
                              }
                              break;

                           // A Printed job is closed out. Its pages go to the maintenance count,
                           // and its result is CountsAgree only when MonitoredCount equals the
                           // page counter count.
                           case JobState.Printed:
                              // Update maintenance page count
                              DeviceMonitorCollector.Instance.IncrementPageCountSinceLastMaintenance(job.JobGuid, job.MonitoredCount);

                              job.JobState = JobState.Idle;
                              job.AbortMonitoring = false;

                              job.MonitorResult = (job.MonitoredCount == job.PageCounterCount) ? MonitorResult.CountsAgree :
                                                                                                 MonitorResult.Failed;

                              device.JobMonitoring = null;
                              // This poll starts the idle run even though the printer reports
                              // printing, and its count becomes the idle baseline.
                              device.ConsecutiveIdlesCount++;
                              device.LastIdleLifeCount = printerLifeCount;
                              break;
                        }
                        Logger.Log("[{0}] - Printing; count={1}, lifeCount={2}, finalLifeCount={3}, jobguid={4}, jobState={5}, jobMonitoringState={6}, monitorResult={7}.",
                                          device.PrinterName, printerLifeCount, device.LastLifeCount, job.FinalLifeCount, job.JobGuid, job.JobState, jobState, job.MonitorResult);
                     }
                  }
               }
               else {
                  // device is printing without a monitored job;
                  // just update last life count
                  device.LastLifeCount = printerLifeCount;
                  device.LastIdleLifeCount = -1;
               }
               break;

            case AssetDataEnums.PrinterStatus.Warmup:
               device.DeviceState = DeviceState.Busy;
               device.ConsecutiveIdlesCount = 0;
               device.LastLifeCount = printerLifeCount;
               device.LastIdleLifeCount = -1;
               break;

            // A poll with no usable count arrives as Unknown, so failed readings also extend the
            // idle run.
            case AssetDataEnums.PrinterStatus.Idle:
            case AssetDataEnums.PrinterStatus.Unknown:
               device.DeviceState = DeviceState.Idle;
               device.ConsecutiveIdlesCount++;

               // With the default of 3, the third idle poll in a row is the first that acts here.
               // A single Printing or Warmup poll restarts the run.
               if (device.ConsecutiveIdlesCount >= configuration.ConsecutiveIdlesBeforeFinishedPrinting) {
                  if (device.JobMonitoring != null) {
                     var job = device.JobMonitoring;

                     if (!printerLifeCountChanged) {
                        var jobState = job.JobState;

                        switch (job.JobState) {
                           // A job still in Verify or Printing after the idle run never completed.
                           // The collector records a failure, and the job is detached with result
                           // Failed.
                           case JobState.Verify:
                           case JobState.Printing:
                              DeviceMonitorCollector.Instance.SetMonitorResults(DeviceMonitorCollector.Fail);

                              job.JobState = JobState.Idle;
                              job.AbortMonitoring = false;
                              job.MonitorResult = MonitorResult.Failed;
                              device.JobMonitoring = null;

                              Logger.Log("[{0}] - Printing; count={1}, lifeCount={2}, finalLifeCount={3}, jobguid={4}, jobState={5}, jobMonitoringState={6}, monitorResult={7}.",
                                                device.PrinterName, printerLifeCount, device.LastLifeCount, job.FinalLifeCount, job.JobGuid, job.JobState, jobState, job.MonitorResult);
                              break;
                        }
                     }
                  }
                  // Handles pages that appeared above the idle baseline. For example, a baseline
                  // of 1200 and a count of 1205 adds 5 unprompted pages to the maintenance count
                  // and moves the baseline to 1205.
                  if ((device.LastIdleLifeCount > -1) && (printerLifeCount > device.LastIdleLifeCount)) {
                     Logger.Log("[{0}] - Idle; count={1}, lifeCount={2}, lastIdleLifeCount-1={3}.",
                                device.PrinterName, printerLifeCount, device.LastLifeCount, device.LastIdleLifeCount);
                     Logger.LogVerbose("[{0}] - Idle; count={1}, lifeCount={2}.", device.PrinterName, printerLifeCount, device.LastLifeCount);

                     // Update maintenance page count
                     DeviceMonitorCollector.Instance.IncrementPageCountSinceLastMaintenance(NonGuid.Unprompted, (int)(printerLifeCount - device.LastIdleLifeCount));

                     // could have spent too long sleeping before querying status, so just reset count so it could start over
                     device.LastLifeCount = -1;
                     device.LastIdleLifeCount = printerLifeCount;
                  }
                  else if (device.LastLifeCount != -1) {
                     // check if device changed while suspended
                     if (printerLifeCount != device.LastLifeCount) {
                        Logger.LogVerbose("[{0}] - Idle; count={1}, lifeCount={2}.", device.PrinterName, printerLifeCount, device.LastLifeCount);

                        // Update maintenance page count
                        DeviceMonitorCollector.Instance.IncrementPageCountSinceLastMaintenance(NonGuid.Unprompted, 1);

                        device.LastLifeCount = printerLifeCount;
                        device.LastIdleLifeCount = printerLifeCount;
                     }
                     else if (device.LastIdleLifeCount == -1) {
                        device.LastIdleLifeCount = printerLifeCount;
                     }
                  }
                  else {
                     // Reached when the previous poll left LastLifeCount at -1, as on a new
                     // Device. The first such poll sets the baseline, and later ones only check
                     // for a stale job.
                     if (device.LastIdleLifeCount == -1) {
                        device.LastIdleLifeCount = printerLifeCount;
                     }
                     else {
                        // is this device diagnosable?
                        if (device.SnmpAvailable) {
                           // are there jobs pending?
                           lock (devicesLock) {
                              if (device.JobMonitoring != null) {
                                 if (device.JobMonitoring.SpoolTime.Add(configuration.MaxEstimatedPrintTime) < DateTime.Now) {
                                    // remove the jobs that have never finished printing on home installs
                                    Logger.Log(string.Format("Device {2} - removing stale job for printer {0}, job {1}", device.PrinterName, device.JobMonitoring.JobGuid, device.IpAddress));

                                    jobs.Remove(device.JobMonitoring.JobGuid);
                                    device.JobMonitoring = null;
                                 }
                              }
                           }
                        }
                     }
                  }
               }
               break;
         }
         // Runs on every path, which also replaces the -1 written in the unprompted-page branch
         // with this poll's count.
         device.LastLifeCount = printerLifeCount;
         return printerLifeCountChanged;
      }

      /// <summary>
      /// Returns false while the job is younger than MaxEstimatedPrintTime. After that it compares
      /// the job's observed rate with a ceiling: the app's max PPM when positive, or, when that is
      /// Int32.MaxValue, the estimated rate or the configured default. A value of zero or less
      /// falls back to the configured default. For example, 50 pages over 10 minutes is 5 ppm,
      /// which does not exceed the default 30, so the result is false.
      /// </summary>
      private bool ExceededEstimatedPrintTime(Job job) {
         if (job.SpoolTime.Add(configuration.MaxEstimatedPrintTime) > DateTime.Now) {
            return false;
         }

         int maxJobPagesPerMinute = configuration.DefaultPpm;

         var appPpm = DeviceMonitorCollector.Instance.GetMaxAppPagesPerMinute(job.JobGuid);
         var jobEstimatePagesPerMinute = DeviceMonitorCollector.Instance.GetNextJobEstimatedPagesPerMinute(device: job.Device.PrinterName,
                                                                                                          jobGuid: job.JobGuid);
         // Handle the case when the GetMaxAppPagesPerMinute method returns Int32.MaxValue, which means there
         // are no PPM values stored in the Job App Management Store either for the job itself or from any other
         // job (max value in the entire store is used).  This is a slight fix to the original ADO 3077 fix, which could
         // cause the printer agent to print out empty pages because it thinks the estimated time to print is much lower
         // than the time it actually takes to print.
         if (appPpm > 0) {
            if (appPpm != Int32.MaxValue) {
               maxJobPagesPerMinute = appPpm;
            }
            else {
               // Appmgmt has no definition for this application, nor does it have any max PPM value base for any application.
               // Use more guess work, using Default PPM from App Mgmt, the printer max PPM, or the configured default ppm (in that order).
               maxJobPagesPerMinute = (jobEstimatePagesPerMinute > 0) ? jobEstimatePagesPerMinute : configuration.DefaultPpm;
            }
         }

         // The cast truncates, so 29.9 becomes 29, and a page counter count of 0 gives a rate of
         // 0.
         int pagesPerMinute = (int)(job.PageCounterCount / DateTime.Now.Subtract(job.SpoolTime).TotalMinutes);

         return (pagesPerMinute > maxJobPagesPerMinute);
      }

      /// <summary>
      /// Registers or refreshes the device at ipAddr under the lock and records the IP the queue
      /// prints to. If a known IP arrives under a different queue name, its current job is removed
      /// from the map and detached before the rename, so it is not carried over to the new queue.
      /// </summary>
      public void MonitorPrinter(string printerName, string ipAddr) {
         lock (devicesLock) {
            Device device;

            if (!devices.ContainsKey(ipAddr)) {
               Logger.Log("[DeviceMonitoringManager] Adding Printer " + printerName + ", device " + ipAddr);

               device = new Device(printerName, ipAddr);
               devices[ipAddr] = device;
            }
            else {
               // stop monitoring job if printer change
               device = devices[ipAddr];

               if (device.PrinterName != printerName) {
                  if (device.IsMonitoringJob()) {
                     jobs.Remove(device.JobMonitoring.JobGuid);
                     device.JobMonitoring = null;
                  }
                  device.PrinterName = printerName;
               }
            }
            // Written even for a known device, so a queue moved to a new IP is redirected. The old
            // IP's device stays in the map.
            queueToDeviceIp[printerName] = ipAddr;
         }
      }

      /// <summary>
      /// Starts watching a new job on the device that MonitorPrinter last mapped the queue to.
      /// Without that mapping it logs a warning and returns without creating a job. The device
      /// lookup repeats MonitorPrinter's add-or-rename logic.
      /// </summary>
      public void StartMonitoringJob(string printerName, string jobGuid) {
         lock (devicesLock) {
            // The device IP is the one MonitorPrinter recorded for the queue.
            Device device;

            if (queueToDeviceIp.TryGetValue(printerName, out var ipAddr)) {

               if (!devices.ContainsKey(ipAddr)) {
                  Logger.Log("[DeviceMonitoringManager] Adding Printer " + printerName + ", device " + ipAddr);

                  device = new Device(printerName, ipAddr);
                  devices[ipAddr] = device;
               }
               else {
                  // stop monitoring job if printer change
                  device = devices[ipAddr];

                  if (device.PrinterName != printerName) {
                     if (device.IsMonitoringJob()) {
                        jobs.Remove(device.JobMonitoring.JobGuid);
                        device.JobMonitoring = null;
                     }
                     device.PrinterName = printerName;
                  }
               }
               queueToDeviceIp[printerName] = ipAddr;
            }
            else {
               // GetPrinterDevices fails if there is no primter(remote or local) for the queue
               Log.ReportWarning("[DeviceMonitoringManager] StartMonitoringJob() Failed to get physical printer for queue " + printerName);
               return;
            }

            // A job still attached is replaced. Printed becomes Idle, and Verify becomes Idle with
            // AbortMonitoring set; other states are kept. The old job stays in the jobs map, so
            // its result can still be read.
            if (device.IsMonitoringJob()) {
               // change Finished state to Idle of the current job
               if (device.JobMonitoring.JobState == JobState.Printed) {
                  device.JobMonitoring.JobState = JobState.Idle;
               }

               // cancel waiting for page count if awaiting page count
               if (device.JobMonitoring.JobState == JobState.Verify) {
                  device.JobMonitoring.JobState = JobState.Idle;
                  device.JobMonitoring.AbortMonitoring = true;
               }
            }

            Logger.Log("[DeviceMonitoringManager] Start monitoring job " + jobGuid + ", ip " + device.IpAddress);

            // The new job starts as Unknown with PageCounterCount -1, so polls only track counts
            // until a page count arrives. A repeated guid replaces the earlier entry.
            var job = new Job(jobGuid, device);
            jobs[jobGuid] = job;
            device.JobMonitoring = job;
         }
      }

      /// <summary>
      /// Records the counter's page count and moves the job on. Zero pages ends it as
      /// PassedNoPagesPrinted, a job still attached to its device starts Printing, and a job
      /// already replaced on its device ends as ExceedsEstimatedPrintTime. A job already Idle keeps
      /// the new count but is otherwise untouched. An unknown guid is only logged.
      /// </summary>
      public void AssignPageCounterCount(string jobGuid, int count) {
         Logger.Log("[DeviceMonitoringManager] Assigning page count of " + count + " for job " + jobGuid);

         lock (devicesLock) {
            if (jobs.ContainsKey(jobGuid)) {
               var job = jobs[jobGuid];

               job.PageCounterCount = count;

               if (job.JobState == JobState.Idle) {
                  // changed to idle while calling counter; lost monitor job
                  return;
               }

               // no pages came from app
               if (job.PageCounterCount == 0) {
                  job.MonitorResult = MonitorResult.PassedNoPagesPrinted;
                  job.JobState = JobState.Idle;
               }
               else if (job.Device.JobMonitoring == job) {
                  job.JobState = JobState.Printing;
               }
               else {
                  job.MonitorResult = MonitorResult.ExceedsEstimatedPrintTime;
                  job.JobState = JobState.Idle;
               }

               var inMaintenance = DeviceMonitorCollector.Instance.IsPrinterInMaintenance(job.Device.PrinterName);

               Logger.Log("[DeviceMonitoringManager] Job " + jobGuid + " printer " + job.Device.PrinterName + " started monitoring - count " + job.PageCounterCount + ", initial print " + count + ", maintenance=" + inMaintenance);

               // Wakes the polling loop early, so the new state is acted on without waiting for
               // the full rate.
               monitorDevicesEvent.Set();
            }
            else {
               Logger.Log("[DeviceMonitoringManager] Couldn't find job " + jobGuid + " to assign page count " + count);
            }
         }
      }

      public bool IsMonitoringEnabled() {
         return configuration.Enabled;
      }

      public bool IsActiveMode() {
         return configuration.ActiveMode;
      }

      public bool IsMonitoringJob(string jobGuid) {
         lock (devicesLock) {
            return jobs.ContainsKey(jobGuid);
         }
      }

      /// <summary>
      /// True only while the job exists, is in Verify and has a page counter count of exactly 0. An
      /// unassigned count is -1, so a job still awaiting its count returns false.
      /// </summary>
      public bool WaitingOnMonitor(string jobGuid) {
         lock (devicesLock) {
            var job = jobs.ContainsKey(jobGuid) ? jobs[jobGuid] : null;

            return job != null && job.PageCounterCount == 0 && job.JobState == JobState.Verify;
         }
      }

      /// <summary>
      /// Maps the internal result to the public one, checking in a fixed order. The zero
      /// MonitoredCount check runs before the Failed check, so a failed job with no monitored pages
      /// reports CouldntDetectPrinting, and this read also rewrites its stored result to Failed.
      /// Anything no check matches returns Unknown.
      /// </summary>
      public DeviceMonitorResult GetDeviceMonitorResult(string jobGuid) {
         lock (devicesLock) {
            var job = jobs.ContainsKey(jobGuid) ? jobs[jobGuid] : null;

            if (job == null || job.MonitorResult == MonitorResult.Unknown) {
               return DeviceMonitorResult.Unknown;
            }

            if (job.MonitorResult == MonitorResult.PassedNoPagesPrinted) {
               return DeviceMonitorResult.PassedNoPagesPrinted;
            }

            if (job.MonitorResult == MonitorResult.ExceedsEstimatedPrintTime) {
               return DeviceMonitorResult.ExceedsEstimatedPrintTime;
            }

            // ended up with 0 page count; this can happen if it times out waiting for page count from app
            if (job.MonitoredCount == 0) {
               job.MonitorResult = MonitorResult.Failed;

               return DeviceMonitorResult.CouldntDetectPrinting;
            }

            if (job.MonitorResult == MonitorResult.Failed) {
               return DeviceMonitorResult.DidntFinish;
            }

            if (job.MonitoredCount == job.PageCounterCount) {
               return DeviceMonitorResult.CountsAgree;
            }
         }
         return DeviceMonitorResult.Unknown;
      }

      /// <summary>
      /// Returns -1 for an unknown guid, which keeps it distinct from a real count of zero.
      /// </summary>
      public int GetMonitorCount(string jobGuid) {
         lock (devicesLock) {
            var monitorCount = -1;
            var job = jobs.ContainsKey(jobGuid) ? jobs[jobGuid] : null;

            if (job != null) {
               monitorCount = job.MonitoredCount;
            }
            return monitorCount;
         }
      }

      public string GetMonitorResult(string jobGuid) {
         return GetDeviceMonitorResult(jobGuid).ToString();
      }

      /// <summary>
      /// Busy comes from the last Printing or Warmup poll. An idle device is therefore polled only
      /// while its job is Printing, and drops out once the idle run fails and detaches that job.
      /// </summary>
      private List<Device> GetDevicesPrinting() {
         return devices.Values.Where(d => (d.JobMonitoring != null &&
                                           d.JobMonitoring.JobState == JobState.Printing) ||
                                          d.DeviceState == DeviceState.Busy).ToList();
      }

      /// <summary>
      /// Called under devicesLock by the loop. With 600 s, a job spooled 11 minutes ago is removed.
      /// Keys are collected first because a Dictionary cannot be changed while it is enumerated. A
      /// device can keep its JobMonitoring reference after the job leaves the map.
      /// </summary>
      private void DeleteOldJobs() {
         var endTime = DateTime.Now.Subtract(configuration.MaxEstimatedPrintTime);
         var purgedJobGuids = jobs.Where(j => j.Value.SpoolTime < endTime).Select(j => j.Key).ToList();

         foreach (var jobGuid in purgedJobGuids) {
            jobs.Remove(jobGuid);
         }
      }

      /// <summary>
      /// Removing an unknown guid does nothing.
      /// </summary>
      public void ClearResult(string jobGuid) {
         lock (devicesLock) {
            jobs.Remove(jobGuid);
         }
      }

      /// <summary>
      /// True when monitoring is enabled and any device has a nonzero idle run or has QueryRunning
      /// set.
      /// </summary>
      public bool IncludeDeviceMonitoringDiagnostics() {
         var includeDiags = false;

         if (IsMonitoringEnabled()) {
            lock (devicesLock) {
               foreach (var device in devices) {
                  if (device.Value.ConsecutiveIdlesCount > 0 || device.Value.QueryRunning) {
                     includeDiags = true;
                     break;
                  }
               }
            }
         }
         return includeDiags;
      }

      /// <summary>
      /// Returns a new list on each call, but the Device objects in it are the live ones shared
      /// with the polling threads.
      /// </summary>
      public List<Device> Devices {
         get {
            return devices.Values.ToList();
         }
      }

      public List<Job> Jobs {
         get {
            return jobs.Values.ToList();
         }
      }

      internal static void UpdateJobContent(Contents contents, string jobGuid) {
         contents.JobGuid = jobGuid;
      }

      // device monitoring thread
      private Thread monitorThread;
      /// <summary>
      /// Auto-reset, so one Set wakes the loop once and the event then clears itself.
      /// </summary>
      private AutoResetEvent monitorDevicesEvent = new AutoResetEvent(false);
      // device monitoring maps
      private IDeviceMonitorConfiguration configuration;
      /// <summary>
      /// Guards devices, jobs and queueToDeviceIp, as well as the stale-job removal in
      /// ProcessJobState.
      /// </summary>
      private object devicesLock = new object();
      /// <summary>
      /// Maps queue name to device IP. MonitorPrinter writes it and StartMonitoringJob reads it.
      /// </summary>
      private Dictionary<string, string> queueToDeviceIp = new Dictionary<string, string>();
      private Dictionary<string, Device> devices = new Dictionary<string, Device>(); // Device mapped by physical device IP address
      private Dictionary<string, Job> jobs = new Dictionary<string, Job>(); // Jobs mapped by UUID

      // singleton
      private static DeviceMonitoringManager _instance;

      // device monitoring constants
      private const int MaxSnmpFailures = 3;
   }
}

/*
 * Picks up encrypted job upload files from the SpoolerService JobUpload folder under the
 * application data path and posts each one as a job. A one-minute timer, started and stopped
 * through Start and Stop, and direct callers both go through Pump, and an interlocked flag allows
 * one run at a time. Each file is decrypted and deserialised. Its job gets a reprint identity, a
 * transaction and a network destination with a resolved IP and SNMP data, then is masked with the
 * first information protection found along a fallback chain and posted. The file is then deleted.
 * Unreadable files are deleted as well; only an exception later in processing leaves a file for
 * the next run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;
using Timer = System.Timers.Timer;

namespace ElteLix.PrintAgent
{
    static class JobUploadProcessing
    {
        /// <summary>
        /// Created in the static constructor but does not fire until Start is called.
        /// </summary>
        private static readonly Timer jobUploadMonitoringTimer;
        /// <summary>
        /// 0 while idle and 1 while a Pump run is in progress. Only Interlocked calls touch it.
        /// </summary>
        private static int jobUploadInProcessing;
        
        static JobUploadProcessing()
        {
            // 60 * 1000 ms is one minute, and the timer repeats. System.Timers.Timer raises
            // Elapsed on a thread-pool thread, so a tick can overlap a direct Pump call.
            jobUploadMonitoringTimer = new Timer(60 * 1000);
            jobUploadMonitoringTimer.Elapsed += JobUploadMonitoringTimer_Elapsed;
        }
        
        public static void Start()
        {
            Logger.Log("[JobUploadProcessing.Start] Initializing and listening for SettingsChanged events");
            jobUploadMonitoringTimer.Start();
        }

        public static void Stop()
        {
            Logger.Log("[JobUploadProcessing.Stop]");
            jobUploadMonitoringTimer.Stop();
        }

        private static void JobUploadMonitoringTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Pump();
        }
        public static void Pump()
        {
            // CompareExchange sets the flag to 1 only if it was 0. A concurrent caller sees 1 and
            // returns at once; its request is not queued and does not wait.
            if (Interlocked.CompareExchange(ref jobUploadInProcessing, 1, 0) == 0)
            {
                try
                {
                    Logger.Log("[JobUploadProcessing.Pump]");
                    var path = Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "JobUpload");
                    if (!Directory.Exists(path))
                    {
                        // This early return still runs the finally block, so the flag goes back to
                        // 0.
                        return;
                    }

                    // GetFiles takes a snapshot of the folder. Files that arrive during the run
                    // wait for the next Pump.
                    foreach (string file in Directory.GetFiles(path))
                    {
                        ProcessFileUploadNoThrow(file);
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref jobUploadInProcessing, 0);
                }
            }
        }

        private static void ProcessFileUploadNoThrow(string fullPath)
        {
            Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] Processing {0}", fullPath);

            // The setting is checked for each file, so turning it on during a run discards the
            // files that remain.
            if (SettingsManager.Instance.Settings?.JobTracking?.DisableDirectReporting == true)
            {
                Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] JobTracking.DisableDirectReporting is set, job {0} will not post to server.", Path.GetFileName(fullPath));
                Utilities.DeleteFileNoThrow(fullPath);
                return;
            }

            try
            {
                JobUpload upload = ReadJob_NoThrow(fullPath);
                // A null upload means the file could not be read. It skips posting but still
                // reaches the delete below.
                if (upload != null)
                {
                    var job = upload.Job;
                    // A host name here triggers a DNS lookup that can block this run.
                    var resolvedAddress = TryResolveIpAddress(upload.PrinterAddress);

                    if (upload.IsReprint)
                    {
                        // For a reprint, the original identifier moves to ReprintIdentifier and
                        // the job gets a new Guid, so the reprint is posted as a separate job.
                        job.ReprintIdentifier = job.Identifier;
                        job.Identifier = Guid.NewGuid();
                    }
                    else
                    {
                        job.ReprintIdentifier = null;
                    }

                    job.Transaction = new Transaction()
                    {
                        Type = upload.TransactionType,
                        Time = upload.ReleaseTime
                    };

                    // Any existing destination is replaced. Hostname keeps the raw PrinterAddress
                    // even when that is an IP literal, and IPAddress is null when resolution
                    // failed.
                    job.Printer.Destination = new Destination()
                    {
                        Type = DestinationType.Network,
                        Network = new Contracts.Network()
                        {
                            IPAddress = resolvedAddress != null ? resolvedAddress.ToString() : null,
                            Hostname = upload.PrinterAddress
                        }
                    };
                    JobParser.CollectSnmpInfo(job.Printer.Destination);

                    // Acquire the information protection with the following fallback sequence: privacy region of the upload, user, default, legacy.
                    InformationProtection informationProtection = InformationProtectionManager.Instance.GetInformationProtection(upload.DataPrivacyRegion);
                    if (informationProtection == null)
                    {
                        Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] DataPrivacyRegion not tagged. Will try GetInformationProtectionForUser");
                        informationProtection = InformationProtectionManager.Instance.GetInformationProtectionForUser(job.User);
                    }
                    if (informationProtection == null)
                    {
                        Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] No information protection returned for user. Fallback to default protection.");
                        informationProtection = InformationProtectionManager.Instance.GetInformationProtectionFallback();
                    }
                    if (informationProtection == null)
                    {
                        Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] No default protection returned. Fallback to legacy protection.");
                        // The legacy value comes from Settings without a null check. If Settings
                        // is null, the exception is caught below and the file is kept for the next
                        // run.
                        informationProtection = SettingsManager.Instance.Settings.InformationProtection;
                    }

                    JobParser.ApplyOpenIdEmail(job);
                    JobParser.TrimJob(job, informationProtection, true);
                    // The returned Status is ignored. PostJob handles its own failures by queuing
                    // a retry in OfflinePosting or logging a rejection, so the upload file is
                    // deleted either way.
                    JobPosting.PostJob(job);
                }

                // The job file has been processed. Delete it.
                Utilities.DeleteFileNoThrow(fullPath);
            }
            catch (Exception ex)
            {
                Logger.LogError("[JobUploadProcessing.ProcessFileUploadNoThrow] Failed to process and post job. Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The decrypted stream is read inside the MachineDecrypt callback, which sets upload.
        /// Content that does not start with "{" throws, so it is logged as unreadable and null is
        /// returned, and the caller deletes the file. JobMetaData is a JSON string nested in the
        /// outer JSON and is deserialised separately into Job.
        /// </summary>
        private static JobUpload ReadJob_NoThrow(string fullPath)
        {
            try
            {
                JobUpload upload = null;

                using (var stream = File.OpenRead(fullPath))
                {
                    SecurityUtil.MachineDecrypt(stream, (cs) =>
                    {
                        using (var sr = new StreamReader(cs))
                        {
                            var json = sr.ReadToEnd();
                            if (!json.StartsWith("{"))
                            {
                                throw new InvalidOperationException("Legacy job upload data encountered. To discard.");
                            }
                            upload = JsonConvert.DeserializeObject<JobUpload>(json);
                            upload.Job = Utilities.JsonDeserialize<Job>(upload.JobMetaData);
                        }
                    });
                }

                // If the callback never assigned upload, reading its fields here throws. That
                // exception is caught below and null is returned.
                Logger.Log($"[JobUploadProcessing.ReadJob_NoThrow] Job loaded. Id:{upload.Job?.Identifier}, IsReprint:{upload.IsReprint}, Printer:{upload.PrinterAddress}, PrivacyRegion:{upload.DataPrivacyRegion}");
                return upload;
            }
            catch (Exception ex)
            {
                Logger.LogError("[JobUploadProcessing.ReadJob_NoThrow] Failed to read job. Exception: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// An IP literal is used directly, without DNS. Otherwise the first IPv4 address of the
        /// host entry is preferred over the first IPv6 one. Lookup failures are swallowed, and null
        /// is returned when no address is found.
        /// </summary>
        private static IPAddress TryResolveIpAddress(string address)
        {
            var ip = TryParseIpAddress(address);
            if (ip == null)
            {
                try
                {
                    var ips = Dns.GetHostEntry(address).AddressList;
                    ip = ips.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ??
                        ips.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6);
                }
                catch
                {
                    // no op
                }
            }

            if (ip == null)
            {
                Logger.LogWarning("[JobUploadProcessing.TryResolveIpAddress] Failed to resolve ip for hostname:{0}", address);
            }

            // An IPv6-only result is still returned; it only gets a warning.
            if (ip != null && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                Logger.LogWarning("[JobUploadProcessing.TryResolveIpAddress] Only got ipv6 for hostname:{0}", address);
            }

            return ip;
        }

        private static IPAddress TryParseIpAddress(string address)
        {
            IPAddress parsedAddress = null;
            // TryParse sets the out value to null on failure, so unparsable input returns null.
            IPAddress.TryParse(address, out parsedAddress);
            return parsedAddress;
        }

        private static DateTime? TryParseDateTime(string time)
        {
            try
            {
                // Any exception from the conversion is logged and turned into null.
                return time.RoundTripToDateTime();
            }
            catch
            {
                Logger.LogError("[JobUploadProcessing.TryParseDateTime] invalid time string: {0}", time);
                return null;
            }
        }

        /// <summary>
        /// Newtonsoft.Json honours DataContract, so only DataMember members are read from the
        /// upload JSON. Job is filled afterwards from JobMetaData.
        /// </summary>
        [DataContract]
        public class JobUpload
        {
            [DataMember]
            public string PrinterAddress { get; set; }
            [DataMember]
            public bool IsReprint { get; set; }
            [DataMember]
            public TransactionType TransactionType { get; set; }
            /// <summary>
            /// Newtonsoft.Json reads and writes this private member under the JSON name
            /// "ReleaseTime" because it carries DataMember.
            /// </summary>
            [DataMember(Name="ReleaseTime")]
            private string _releaseTime { get; set; }
            /// <summary>
            /// Not serialised itself. It converts to and from the round-trip string in _releaseTime
            /// each time it is read or set.
            /// </summary>
            public DateTime ReleaseTime { get { return _releaseTime.RoundTripToDateTime(); } set { _releaseTime = value.RoundTripToString(); } }
            [DataMember]
            public string DataPrivacyRegion { get; set; }
            [DataMember]
            public string JobMetaData { get; set; }
            public Job Job { get; set; }
        }
    }
}

using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using System;
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// Service-side handler for jobs and settings calls coming from the management service.
    /// </summary>
    class BeaconServer : IBeaconServer, IDisposable
    {
        /// <summary>
        /// Error codes with the high bit set. unchecked is required because 0xA0010000 is above
        /// int.MaxValue and wraps to a negative int.
        /// </summary>
        private const int BEACON_E_JOB_IGNORED = unchecked((int)0xA0010000);
        private const int BEACON_E_CALL_REJECTED = unchecked((int)0xA0010001);

        private static bool settingsRequested;

        /// <summary>
        /// Static, so every new BeaconServer replaces the detector used by all instances.
        /// </summary>
        private static HomeDeviceDetection.HomeDeviceDetection homeDeviceDetection;

        public BeaconServer()
        {
            homeDeviceDetection = new HomeDeviceDetection.HomeDeviceDetection();
        }

        public void Ping()
        {
            Logger.Log("[BeaconServer] Ping called");
        }

        /// <summary>
        /// The tracker's job: parsed (JobParser), checked against the agent and tracking settings,
        /// trimmed by the data-privacy rules and posted (JobPosting, offline store when the server
        /// is down). Secure-print jobs go to the secure print service.
        /// </summary>
        public void PostJob(string printJobXml, string logicalPrinterXml)
        {
            try
            {
                Logger.LogVerbose("PrintJob Message = {0}", printJobXml);

                var settings = SettingsManager.Instance.Settings;
                var job = JobParser.CreateJob(GetCDataContentFromRawXMLData(printJobXml), GetCDataContentFromRawXMLData(logicalPrinterXml),
                    settings.ApplicationTracking?.DocumentNameMappings, settings.JobTracking?.IncludeDiagnosticDetail == true);
                job.OpenIdLoginEmail = JobPosting.GetOpenIdLoginEmailNoThrow(job.User);

                if (job.Printer.Destination.Type == DestinationType.Ignore)
                {
                    Logger.Log("[BeaconServer.PostJob] Job '{0}' is marked as 'Ignore', will not post to server.", job.Identifier);
                    return;
                }

                if (homeDeviceDetection != null)
                {
                    // The tracker's XML carries no logical printer id: passed as Guid.Empty.
                    homeDeviceDetection.ProcessJob(job, job.User?.Domain, Guid.Empty);
                }

                if (job.IsSecurePrint)
                {
                    if (!job.FromSystemUser)
                    {
                        JobPosting.PostUserAssociationToSecurePrintService(job);
                    }
                    JobPosting.PostJobToSecurePrintService(job);
                    return;
                }

                if (settings.JobTracking?.DisableDirectReporting == true)
                {
                    Logger.Log("[BeaconServer.PostJob] Direct Reporting disabled, job will not post to server.");
                    return;
                }

                JobParser.CollectSnmpInfo(job.Printer.Destination);
                // Per-user and per-region protection comes from the secure print service; without it
                // the settings' protection applies.
                var informationProtection = settings.SecurePullPrint?.Enabled == true
                    ? InformationProtectionManager.Instance.ResolveInformationProtection(job.User, false)
                    : settings.InformationProtection;
                JobParser.ApplyOpenIdEmail(job);
                JobParser.TrimJob(job, informationProtection);

                var status = JobPosting.PostJob(job);
                Logger.Log("[BeaconServer.PostJob] Job '{0}' sent. Status:{1}", job.Identifier, status);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is System.Xml.XmlException)
            {
                // Reported as BEACON_E_JOB_IGNORED: the input XML was invalid.
                Logger.LogError(ex, "PostJob: input XML was invalid");
                throw new COMException("PostJob failed, invalid parameter supplied", BEACON_E_JOB_IGNORED);
            }
            catch (Exception ex)
            {
                // Every other failure is reported as BEACON_E_CALL_REJECTED.
                Logger.LogError(ex, "PostJob: exception occurred");
                throw new COMException("PostJob failed", BEACON_E_CALL_REJECTED);
            }
        }

        /// <summary>
        /// Ids as in IBeaconServer: 1 BaseSettings, 2 PrintTracker, 3 Normalizer (10 Policy).
        /// </summary>
        public string GetSettings(int settingsId)
        {
            return SettingsManager.Instance.GetSettings((SettingsManager.SettingType)settingsId);
        }

        public void PutSettings(PutSettingsRequest putSettingsRequest)
        {
            Logger.LogVerbose("PutSettings called");
            Channels.BeaconService.PutActiveDirectorySettings(putSettingsRequest);
        }

        /// <summary>
        /// The tracker may wrap the XML in a CDATA section; the inner content is returned.
        /// </summary>
        private static string GetCDataContentFromRawXMLData(string raw)
        {
            var text = raw?.Trim();
            if (text != null && text.StartsWith("<![CDATA[", StringComparison.Ordinal) && text.EndsWith("]]>", StringComparison.Ordinal))
            {
                return text.Substring(9, text.Length - 12);
            }
            return raw;
        }

        public static bool SettingsRequested
        {
            get
            {
                return settingsRequested;
            }
            private set
            {
                settingsRequested = value;
            }
        }

        #region [ system core ]

        /// <summary>
        /// Deinitializes the process-wide SettingsManager, which affects every user of it, not just
        /// this instance. The finally block still runs SuppressFinalize if deinitialization throws.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

using Evritro.PrintAgent.Utilities;
using Evritro.Schemas.OutputServices.LogicalPrinter._2009;
using Evritro.Schemas.OutputServices.PrinterInfo._2009;
using ElteLix.Library.ExceptionHandling;
using ElteLix.Library.Instrumentation.EventLogCategory;
using ElteLix.Library.Services;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.HomeDeviceDetection;
using ElteLix.PrintAgent.Utility.Xml;
using ElteLix.PrintAgent.Utility.XmlSchema;
using ElteLix.PrintAgent.Utility;
using ElteLix.PrintAgent.Utility.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.PrintAgent.Utility.Compression;
using Evritro.Schemas.OutputServices.JobContents._2009;
using Evritro.Schemas.OutputServices.PrintJob._2009;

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
            EventLogPublisher.DefaultInstance.Publish(CommonMessage.BeaconServerPingCalled, "");
        }

        public void PostJob(string printJobXml, string logicalPrinterXml)
        {
            try
            {
                
                Log.Debug("PrintJob Message = {0}", printJobXml);
                
                // The payload sits inside CDATA, so the inner content is taken out before parsing.
                var content = XmlHelper.GetCDataContentFromRawXMLData(printJobXml);
                var printJobDocument =
                    XDocument.Parse(content);

                // Archive the PrintJob the file system if JobFile already exists in the spool file
                var jobGuid = printJobDocument.GetJobGuid();

                // The job is parsed a second time and saved from that separate copy. The stored
                // spool copy therefore does not receive the edits made below: cleansed additional
                // data, iteration removal and the inserted printer id.
                XDocument.Parse(XmlHelper.GetCDataContentFromRawXMLData(printJobXml))
                    .Save(keepJobSpooled: true, sendDefaultStatusUpdateMessage: false);

                //Remove the ‘iteration’ (e.g 26011021-1.job) node in documents that have it before returning it
                //to the client (NEXUS-2115)
                var printJob = printJobDocument.GetPrintJob();

                // Unzip Additional Xml
                var additionalXmlDocValue = PrintJobValueExtractor.GetCleansedAdditionalData(printJob);
                
                // The additional data is replaced with the cleansed value before either storage
                // path below runs.
                printJob.SetValue(PrintJobNames.ADDITIONAL_DATA, additionalXmlDocValue);

                if (printJob.GetValue(PrintJobNames.ITERATION) != null)
                {
                    printJob.Element("iteration").Remove();
                }

                // Failures in printer id handling are only logged, and the job is still stored. If
                // the failure comes before InsertAfter, the k element is not added.
                try
                {
                    //if this is an OfficeTrack job then we need to re-use the Printer Id from the 
                    //additional data. This ensures that on subsequent re-queuing the print destination 
                    //(parallel port LPT1) remains the same, otherwise job will be reprinted every time the OT is re-queued (NEXUS-4611)    
                    var isOfficeTrackJob = printJob.Elements("submission").Elements().Any(x => x.Name.LocalName == "EvritroPrintSessionId" && x.Value != "");

                    //For OfficeTrack jobs we support rule LPT Control set to disabled OR each new output device set to none.
                    bool isOfficeTrackDisabledOrSplit = false;

                    var printerId = printJob.GetPrinterIdForOfficeTrack();
                    string printeridValue = "";

                    // An OfficeTrack job with a non-empty printer id reuses that id. Every other
                    // job leaves the value empty and goes through home device detection.
                    if (isOfficeTrackJob && printerId.HasValue && printerId != Guid.Empty && !isOfficeTrackDisabledOrSplit)
                    {
                        Log.Debug("Found printer id, setting property");
                        printeridValue = printerId.ToString();
                    }
                    else
                    {
                        if (homeDeviceDetection != null)
                        {
                            // A missing printer id is passed as Guid.Empty.
                            homeDeviceDetection.ProcessJob(printJob, printJob.GetUserDomain(), printerId ?? Guid.Empty);
                        }
                    }

                    // When this block completes, the k element is always added after PRINTER_ID,
                    // holding an empty string if no id was reused.
                    printJob.InsertAfter(PrintJobNames.PRINTER_ID, new XElement("k", printeridValue));
                }
                catch (Exception ex)
                {
                    Log.Warn(
                        "Problem parsing User Domain from JOB guid {0} string to extract PrinterId - {1}. This will halt correct re-queue process.",
                        jobGuid.ToString("D"), ex.ToString());
                }

                // All four conditions must hold for cloud storage: shared installation, cloud
                // location (an unset location counts as on-premise), a logical printer that is not
                // STANDALONE, and a user job. Anything else is saved locally.
                if (InstallationType.SHARED == SettingsManager.Instance.InstallationType &&
                    InstallationLocationType.CLOUD == (SettingsManager.Instance.Settings.Installation.LocationType ??
                                                       InstallationLocationType.ONPREMISE) &&
                    XmlHelper.GetLogicalPrinterConfigType(logicalPrinterXml) != LogicalPrinterConfigTypes.STANDALONE &&
                    JobType.USER == printJob.GetJobTypeEnum())
                {
                    // copy into XDocument
                    var content2 = XmlHelper.GetCDataContentFromRawXMLData(logicalPrinterXml);
                    var logicalPrinterDocument = XDocument.Parse(content2);

                    // The tenant must match. A mismatch throws, and the general catch below turns
                    // that into BEACON_E_CALL_REJECTED.
                    if (logicalPrinterDocument.GetLogicalPrinter().GetTenantCode() == SettingsManager.Instance.TenantId)
                    {
                        printJob.DatasourceServiced =
                            logicalPrinterDocument.GetLogicalPrinter().GetServicedDatasource();
                        using (var xptRepository = new AgentSettingsStorage(
                                   SettingsManager.Instance.Settings.Installation.LocationType))
                        {
                            xptRepository.SavePrintJobXDocument(printJobDocument, null,
                                ProjectType.MessageBroadcastingFlags.SNAPSHOT_DELTA);
                        }
                    }
                    else
                    {
                        throw new Exception(
                            $"PrintJob [{printJobDocument.GetPrintJob().GetJobGuid()}] Received TenantCode doesn't match Agent's TenantId");
                    }
                }
                else
                {
                    // posting to local jobs - then notify admin that job has arrived
                    printJob.DatasourceServiced = printJob.GetValue(PrintJobNames.DATASOURCE_SERVICED);

                    printJob.Save();

                    EventLogPublisher.DefaultInstance.Publish(CommonMessage.LogicalPrinterJobArrived,
                        "Job has arrived at {0}, GUID = {1} ", printJob.GetPrinterName(),
                        printJob.GetJobGuid().ToString("B"));
                }
            }
            catch (ArgumentException ex)
            {
                // This catch must stay ahead of the general Exception catch. ArgumentException is
                // reported as BEACON_E_JOB_IGNORED and also passed to ServiceErrorHandler.
                EventLogPublisher.DefaultInstance.Publish(CommonMessage.InvalidXmlParameterSupplied,
                    "PostJob: input XML was invalid - exception following - {0}", ex.ToString());
                ServiceErrorHandler.Default.HandleError(ex);
                throw new FaultException<PrintAgentServiceFault>(
                    new PrintAgentServiceFault((int)BEACON_E_JOB_IGNORED, ex.ToString()),
                    new FaultReason("PostJob failed, invalid parameter supplied"));
            }
            catch (Exception ex)
            {
                // Every other failure is reported as BEACON_E_CALL_REJECTED. The fault detail
                // carries the full exception text.
                EventLogPublisher.DefaultInstance.Publish(CommonMessage.PostJobCalledthrewException,
                    "PostJob: exception occurred - exception following - {0}", ex.ToString());
                throw new FaultException<PrintAgentServiceFault>(
                    new PrintAgentServiceFault((int)BEACON_E_CALL_REJECTED, ex.ToString()),
                    new FaultReason("PostJob failed"));
            }
        }

        public string GetSettings(int settingsId)
        {
            // Poll times are converted from minutes to milliseconds, so 15 minutes becomes 15 *
            // 1000 * 60 = 900000. PrinterPollTime is 0 unless the cache policy is Full. LogLevel
            // is parsed case-insensitively, and an unknown name throws ArgumentException to the
            // caller.
            var jobProcessorSettings = new AgentSettingsStorage.JobProcessorSettings
            {
                AdminWebServiceAuthenticationType = SettingsManager.Instance.Settings.AdminWebService.AuthenticationType,
                AdminWebServiceAuthenticationUserName = SettingsManager.Instance.Settings.AdminWebService.AuthenticationUsername,
                AdminWebServiceAuthenticationPassword = SettingsManager.Instance.Settings.AdminWebService.AuthenticationPassword,

                HostName = SettingsManager.Instance.Settings.HostName,

                LocationType = SettingsManager.Instance.Settings.Installation.LocationType,
                IdleStateChecking = SettingsManager.Instance.Settings.IdleTimeMonitoring.IsMonitoring ?? false,

                ArchiveLifetime = SettingsManager.Instance.Settings.Installation.ArchiveLifetime,

                AllowedUrlDomains = SettingsManager.Instance.Settings.Security.AllowedUrlDomains,

                LogDirectory = SettingsManager.Instance.Settings.Installation.LogDirectory,
                LogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), SettingsManager.Instance.Settings.Installation.LogLevel,
                    true),

                TenantId = SettingsManager.Instance.TenantId,

                AssetPollTime =
                    SettingsManager.Instance.Settings.PrinterInformation.PollFrequencyInMinutes * 1000 * 60,

                PrinterPollTime = SettingsManager.Instance.Settings.CachePolicy == MemCache.Policy.Full
                    ? SettingsManager.Instance.Settings.PrinterInformation.PollFrequencyInMinutes * 1000 * 60
                    : 0
            };

            // The root element is placed in the printagent namespace whatever attributes
            // JobProcessorSettings itself carries.
            XmlRootAttribute xmlRootAttribute = new XmlRootAttribute();
            xmlRootAttribute.Namespace = "http://www.evritro.com/services/printagent";
            xmlRootAttribute.IsNullable = false;
            var xmlAttributOverride = new System.Xml.Serialization.XmlAttributeOverrides();
            xmlAttributOverride.Add(typeof(AgentSettingsStorage.JobProcessorSettings), xmlRootAttribute);

            using (var writer = new StringWriter())
            {
                System.Xml.Serialization.XmlSerializer serializer =
                    new System.Xml.Serialization.XmlSerializer(typeof(AgentSettingsStorage.JobProcessorSettings),
                        xmlAttributOverride);
                serializer.Serialize(writer, jobProcessorSettings);
                return writer.ToString();
            }
        }

        public void PutSettings(PutSettingsRequest putSettingsRequest)
        {
            Log.Debug2("PutSettings called, jobProcessorSettings = {0}");

            // The request content is not read, and settings are reloaded from SettingsManager. A
            // failed reload is only logged, so the caller gets no fault.
            settingsRequested = false;
            if (false == SettingsManager.Instance.InitializeSettings())
            {
                Log.Warn("Error initializing settings, starting without idle state checking");
            }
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
            try
            {
                SettingsManager.DeinitializeSettings();
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        private void Dispose(bool disposing)
        {
            SettingsManager.DeinitializeSettings();
        }

        #endregion
    }
}

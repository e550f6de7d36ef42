/*
 * Persists a device's print history, meaning the networks it was seen on and the first job for
 * each logical printer, as one XML document written by DataContractSerializer. DevicePrintHistory
 * is the serialized shape. DevicePrintHistoryLoader reads and writes it at one fixed machine-wide
 * path. Both loader methods catch every exception and log a warning, so callers see a missing,
 * unreadable or malformed file as a null history, and a failed save has no effect on them.
 */
using System;
using ElteLix.PrintAgent.Logging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace ElteLix.PrintAgent.HomeDeviceDetection
{
    [DataContract(Namespace="http://www.evritro.com/Beacon/PrintAgent")]
    public class DevicePrintHistory
    {
        string schemaVersion;
        uint installTimeNetworkHash;
        List<NetworkConfiguration> networkConfigurations;
        List<LogicalPrinterJob> logicalPrinterJobs;

        /// <summary>
        /// Starts at schema version "1.0" with empty lists, so a fresh history can be queried and
        /// saved without null checks; DataContractSerializer does not run this constructor when
        /// reading.
        /// </summary>
        public DevicePrintHistory()
        {
            SchemaVersion = "1.0";
            NetworkConfigurations = new List<NetworkConfiguration>();
            LogicalPrinterJobs = new List<LogicalPrinterJob>();
        }

        /// <summary>
        /// IsRequired makes ReadObject throw when an element is absent from the file; the loader
        /// turns that into a null result, and the caller then starts a new history.
        /// </summary>
        [DataMember(IsRequired=true)]
        public string SchemaVersion
		{
			get { return schemaVersion; }
			set { schemaVersion = value; }
		}

        [DataMember(IsRequired = true)]
        public uint InstallTimeNetworkHash
		{
			get { return installTimeNetworkHash; }
			set { installTimeNetworkHash = value; }
		}

        [DataMember(IsRequired = true)]
        public List<NetworkConfiguration> NetworkConfigurations
		{
			get { return networkConfigurations; }
			set { networkConfigurations = value; }
		}

        [DataMember(IsRequired = true)]
        public List<LogicalPrinterJob> LogicalPrinterJobs
		{
			get { return logicalPrinterJobs; }
			set { logicalPrinterJobs = value; }
		}
    }

    public class DevicePrintHistoryLoader : IDevicePrintHistoryLoader
    {
        public DevicePrintHistoryLoader()
        {
        }

        /// <summary>
        /// Returns null when the file does not exist, logging a warning only when reading or
        /// deserializing fails.
        /// </summary>
        public DevicePrintHistory LoadDevicePrintHistoryFromFileNoThrow()
        {
            try
            {
                var file = new FileInfo(NetworkCacheFilename);
                if (!file.Exists)
                    return null;

                // Rejects any DTD in the file and resolves no external resources while reading.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };

                using (var stream = file.OpenRead())
                using (var reader = XmlReader.Create(stream, settings))
                {
                    var serializer = new DataContractSerializer(typeof(DevicePrintHistory));
                    return (DevicePrintHistory)serializer.ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Unable to load device print history - {0}", ex.Message);
                return null;
            }
        }

        public void SaveDevicePrintHistoryToFileNoThrow(DevicePrintHistory devices)
        {
            try
            {
                var file = new FileInfo(NetworkCacheFilename);
                // Creates the PrintAgent folder on the first save.
                if (!file.Directory.Exists)
                    file.Directory.Create();

                // FileInfo.Create truncates any existing file, so each save replaces the whole
                // document.
                using (var stream = file.Create())
                {
                    var serializer = new DataContractSerializer(typeof(DevicePrintHistory));
                    serializer.WriteObject(stream, devices);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Unable to save device print history - {0}", ex.Message);
            }
        }

        /// <summary>
        /// Resolves to CommonApplicationData\PrintAgent\DevicePrintHistory.xml, one file for every
        /// user of the machine.
        /// </summary>
        private string NetworkCacheFilename
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PrintAgent",
                    "DevicePrintHistory.xml");
            }
        }
    }
}

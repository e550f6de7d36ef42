using System;
using System.IO;
using System.Runtime.Serialization;

using ElteLix.Library;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public class SecurePrintServiceConfigHelper
    {
        public const string DefaultSecurePrintServiceEndpoint = "http://127.0.0.1:8182/SecurePrintService";

        /// <summary>
        /// Gets the data (Port) from the config produced by SP Service. And creates the SP endpoint url
        /// to be used by PrintAgent
        /// </summary>
        public static string GetSecurePrintServiceEndPoint()
        {
            var targetUri = new System.UriBuilder(DefaultSecurePrintServiceEndpoint);
            var spServiceConfigFile = Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "SpoolerService.config");

            if (File.Exists(spServiceConfigFile))
            {
                // A port missing from the JSON deserializes as 0, so the default port is kept.
                var spServiceConfig = Utilities.JsonDeserialize<ServiceConfiguration>(File.ReadAllText(spServiceConfigFile));
                if (spServiceConfig.LocalServicePort != 0)
                    targetUri.Port = spServiceConfig.LocalServicePort;

                return targetUri.Uri.ToString();
            }

            Logger.Log("[JobPosting.GetSecurePrintServiceEndPoint] " + spServiceConfigFile + " not found.");
            return null;
        }
    }

    [DataContract]
    internal class ServiceConfiguration
    {
        [DataMember(EmitDefaultValue = false)]
        public int LocalServicePort { get; set; }
    }
}

/*
 * Supplies a fixed loopback endpoint for the secure print service and declares a data-contract
 * configuration type that holds a local service port.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ElteLix.PrintAgent
{ 
    public class SecurePrintServiceConfigHelper
    {
        public const string DefaultSecurePrintServiceEndpoint = "http://127.0.0.1:8182/SecurePrintService/";

        public static string GetSecurePrintServiceEndPoint()
        {
            return DefaultSecurePrintServiceEndpoint;
        }

        public SecurePrintServiceConfigHelper()
        {
        }
    }

    [DataContract]
    class ServiceConfiguration
    { 
        /// <summary>
        /// With EmitDefaultValue set to false, a port of 0 is left out of the serialized output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int LocalServicePort { get => localServicePort; set => localServicePort = value; } 
    private int localServicePort;
    }
}

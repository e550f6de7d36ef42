/*
 * A data contract sent with the agent GUID to the server's operations endpoint through
 * IMetersAndAlertsService.UpdateOperationStatus.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// Progress of a server-initiated operation (e.g. an on-demand "device-scan").
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class OperationStatusUpdate
    {
        [DataMember]
        public Guid OperationGuid { get; set; }

        /// <summary>
        /// The type and status are free strings, so the contract itself fixes no set of allowed
        /// values.
        /// </summary>
        [DataMember]
        public string OperationType { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string ProgressMessage { get; set; }
    }
}

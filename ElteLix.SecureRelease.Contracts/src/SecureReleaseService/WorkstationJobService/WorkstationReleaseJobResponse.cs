namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// A workstation release job response
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationReleaseJobResponse : BaseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationReleaseJobResponse"/> class.
        /// </summary>
        public WorkstationReleaseJobResponse()
        {
        }
    }
}

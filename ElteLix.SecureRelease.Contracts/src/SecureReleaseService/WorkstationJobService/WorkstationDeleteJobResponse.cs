namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// Workstation response to delete a job.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationDeleteJobResponse : BaseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationDeleteJobResponse"/> class.
        /// </summary>
        public WorkstationDeleteJobResponse()
        {
        }
    }
}

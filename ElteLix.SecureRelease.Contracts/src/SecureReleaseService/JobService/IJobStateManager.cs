/*
 * Contract for changing job states by Guid, for one job or a list. Each form can also run an
 * Action against the JobInformation. Other members apply a state immediately, re-record a job, and
 * hold a settable callback keyed by job Guid.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobStateManager
    {
        void ChangeJobState(Guid jobID, JobStates stateDelta);
        void ChangeJobState(List<Guid> jobID, JobStates stateDelta);
        void ChangeJobState(Guid jobID, JobStates stateDelta, Action<JobInformation> action);
        void ChangeJobState(List<Guid> jobID, JobStates stateDelta, Action<JobInformation> action);
        void ManageJobStateImmediate(Guid jobID, JobStates updatedState);
        void ReRecordJob(Guid jobID);

        Action<Guid> ClearJobStatusAction { get; set; }
    }
}

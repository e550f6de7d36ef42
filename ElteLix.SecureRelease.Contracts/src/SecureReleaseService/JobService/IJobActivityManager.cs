/*
 * Contract for a named set of job activities, each holding steps that can be appended, placed next
 * to an existing step, or removed. Every change to an activity returns a JobActivity. The two
 * state-update members take the same request type and return the same response type.
 */
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobActivityManager
    {
        IEnumerable<JobActivity> Activities { get; }
        JobActivity GetActivity(string activityName);
        JobActivity AddActivity(JobActivity activity);
        JobActivity DeleteActivity(JobActivity activity);
        JobActivity AddActivityStep(JobActivity activity, JobActivityStep activityStep);
        /// <summary>
        /// The new step is placed relative to the third argument, which names an existing step;
        /// AddActivityStepAfter works the same way.
        /// </summary>
        JobActivity AddActivityStepBefore(JobActivity activity, JobActivityStep activityStep, JobActivityStep beforeActivityStep);
        JobActivity AddActivityStepAfter(JobActivity activity, JobActivityStep activityStep, JobActivityStep afterActivityStep);
        JobActivity DeleteActivityStep(JobActivity activity, JobActivityStep activityStep);
        JobActivityUpdateStateResponse ApplyActivityUpdateState(JobActivityUpdateStateRequest request);
        JobActivityUpdateStateResponse ActivityUpdateState(JobActivityUpdateStateRequest request);
    }
}

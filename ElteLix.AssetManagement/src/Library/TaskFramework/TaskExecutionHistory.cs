using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// One run of a task as kept in the task execution history (JSON). A record is created when
    /// a run starts; the later status of the same run (ID) updates Status and EndUtcTime.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.evritro.example/ElteLix/TaskFramework")]
    public class TaskExecutionHistory
    {
        public TaskExecutionHistory(string taskName, Guid id, DateTime startUtcTime, TaskExecuteOperationStatus status)
        {
            TaskName = taskName;
            ID = id;
            StartUtcTime = startUtcTime;
            Status = status;
            // A started run has no end yet; any other status is the end of the run.
            if (status != TaskExecuteOperationStatus.OperationStarted)
            {
                EndUtcTime = DateTime.UtcNow;
            }
        }

        [DataMember]
        public Guid ID { get; set; }

        [DataMember]
        public string TaskName { get; set; }

        [DataMember]
        public TaskExecuteOperationStatus Status { get; set; }

        [DataMember]
        public DateTime StartUtcTime { get; set; }

        [DataMember]
        public DateTime? EndUtcTime { get; set; }
    }
}

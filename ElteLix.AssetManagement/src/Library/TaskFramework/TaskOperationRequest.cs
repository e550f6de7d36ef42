using System;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Contains information about an incoming communication requesting an update to the task manager. 
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/ElteLix/TaskFramework")]
    public class TaskOperationRequest : BaseDataContract
    {
        #region Private Variables

        /// <summary>
        /// The operation being specified.
        /// </summary>
        private TaskOperation _taskOperation;

        #endregion

        /// <summary>
        /// Gets or sets the operation being requested.
        /// </summary>
        public TaskOperation Operation
        {
            // Operation itself is not a data member; only the text form below goes on the wire.
            get { return _taskOperation; }
            set { SetProperty("Operation", ref _taskOperation, value); }
        }

        /// <summary>
        /// Used to set the operation from text; used by serialization.
        /// </summary>
        [DataMember(Name = "Operation", IsRequired = true)]
        private string TaskOperation
        {
            get { return _taskOperation.ToString(); }
            // Parsing ignores case, so "add" and "ADD" give the same value. Null or an unknown
            // name throws, which fails deserialization. Enum.Parse also accepts numeric text,
            // including numbers that match no named value.
            set { _taskOperation = (TaskOperation)Enum.Parse(typeof(TaskOperation), value, true); }
        }

        /// <summary>
        /// Gets or sets the instance identifier that the operation applies to; can be 'null' if it's not applicable to the operation.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string InstanceIdentifier { get; set; }
    }
}

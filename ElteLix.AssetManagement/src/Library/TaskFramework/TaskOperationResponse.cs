using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Contains information sent back to the caller about an operation requested of the task manager.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/ElteLix/TaskFramework")]
    public class TaskOperationResponse : BaseDataContract
    {
        /// <summary>
        /// The identifier of the subject being queried for; can be 'null' if not applicable for the query.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string InstanceIdentifier { get; set; }
    }
}

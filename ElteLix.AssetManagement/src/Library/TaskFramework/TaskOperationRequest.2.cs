using System;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Wrapper around a GRC operation request, to be serialized or deserialized
    /// </summary>
    [DataContract( Namespace = "http://schemas.vendor.example/ElteLix/TaskFramework" )]
    public class TaskOperationRequest : BaseDataContract
    {
        #region Fields

        private TaskOperation _taskOperation;

        #endregion

        #region Public interface

        /// <summary>
        /// The operation to be performed
        /// </summary>
        public TaskOperation Operation
        {
            get { return _taskOperation; }
            set { SetProperty( "Operation", ref _taskOperation, value ); }
        }

        /// <summary>
        /// The operation serialized by its name
        /// </summary>
        [DataMember( Name = "Operation", IsRequired = true )]
        private string TaskOperation 
        {
            // The enum is written by name rather than by number, so a reordered or renumbered
            // TaskOperation still reads back as the same value.
            get { return _taskOperation.ToString(); }
            // Parsing ignores case, and a name that is not part of the enum throws
            // ArgumentException during deserialization.
            set { _taskOperation = (TaskOperation)Enum.Parse( typeof( TaskOperation ), value, true ); }
        }

        /// <summary>
        /// Instance identifier to be operated on (where specified)
        /// </summary>
        [DataMember( IsRequired = false )]
        public string InstanceIdentifier { get; set; }
        #endregion
    }
}

using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Wrapper around a GRC task operation response, to be serialized or deserialized
    /// </summary>
    [DataContract( Namespace = "http://schemas.vendor.example/ElteLix/TaskFramework" )]
    public class TaskOperationResponse : BaseDataContract
    {
        #region Public interface

        /// <summary>
        /// Instance identifier (where applicable)
        /// </summary>
        [DataMember( IsRequired = false )]
        public string InstanceIdentifier { get; set; }

        #endregion
    }
}

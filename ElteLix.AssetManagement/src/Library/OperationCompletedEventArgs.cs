/*
 * Event data for a finished operation, carrying only the Context and Operation kept by
 * OperationEventArgs.
 */
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public class OperationCompletedEventArgs : OperationEventArgs
    {
        public OperationCompletedEventArgs() : this(null, null) { }

        public OperationCompletedEventArgs(object context, object operation)
            : base(context, operation)
        {
        }

        /// <summary>
        /// Copies Context and Operation from any operation event's data.
        /// </summary>
        public OperationCompletedEventArgs(OperationEventArgs operationEventArgs) : base(operationEventArgs) { }
    }
}

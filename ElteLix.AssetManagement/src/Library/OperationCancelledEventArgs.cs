/*
 * Operation event data marking a cancellation. It adds no members, is serialized as a data
 * contract and can be copied from existing operation event data.
 */
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public class OperationCancelledEventArgs : OperationEventArgs
    {
        public OperationCancelledEventArgs() { }

        public OperationCancelledEventArgs(
            object context,
            object operation) : base(
                context, 
                operation)
        {
        }
        public OperationCancelledEventArgs(OperationEventArgs operationEventArgs) : base(operationEventArgs) { }
    }
}

/*
 * Operation event data signalling a start. It adds no members, the parameterless form passes null
 * context and operation, and a copy constructor reuses existing event data.
 */
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public class OperationStartedEventArgs : OperationEventArgs
    {
        public OperationStartedEventArgs() : this(null, null) { }
        
        public OperationStartedEventArgs(
            object context,
            object operation) : base(
                context, 
                operation)
        {
        }

        public OperationStartedEventArgs(OperationEventArgs operationEventArgs) : base(operationEventArgs) { }
    }
}

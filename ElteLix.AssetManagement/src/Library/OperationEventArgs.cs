using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// Base of the operation events: Context is what the operation works on (or the sender) and
    /// Operation names or holds the operation itself.
    /// </summary>
    [DataContract]
    public class OperationEventArgs : EventArgs
    {
        public OperationEventArgs() : this(null, null) { }

        public OperationEventArgs(object context, object operation)
        {
            Context = context;
            Operation = operation;
        }

        public OperationEventArgs(OperationEventArgs operationEventArgs)
            : this(operationEventArgs.Context, operationEventArgs.Operation)
        {
        }

        [DataMember]
        public object Context { get; protected set; }

        [DataMember]
        public object Operation { get; protected set; }
    }
}

/*
 * Operation event data carrying the OperationState reached, serialized as a data member and fixed
 * after construction by a private setter. State is copied only from another
 * OperationStateChangeEventArgs. Constructors without a state, including the copy from plain
 * OperationEventArgs, leave it at the enum's default value.
 */
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public sealed class OperationStateChangeEventArgs : OperationEventArgs
    {
        /// <summary>
        /// Context and operation are null here, and only the state is recorded.
        /// </summary>
        public OperationStateChangeEventArgs(OperationState state)
            : this(null, null, state)
        {
        }

        public OperationStateChangeEventArgs(
            object context,
            object operation,
            OperationState state)
            : base(
                context,
                operation)
        {
            State = state;
        }

        public OperationStateChangeEventArgs(OperationStateChangeEventArgs operationStateChangeEventArgs) : base(operationStateChangeEventArgs) { this.State = operationStateChangeEventArgs.State; }

        public OperationStateChangeEventArgs(
            object context,
            object operation) : base(
                context, 
                operation)
        {
        }
        
        public OperationStateChangeEventArgs(OperationEventArgs operationEventArgs) : base(operationEventArgs) { }

        /// <summary>
        /// Gets the state which has been transitioned to
        /// </summary>
        [DataMember]
        public OperationState State { get; private set; }
    }
}

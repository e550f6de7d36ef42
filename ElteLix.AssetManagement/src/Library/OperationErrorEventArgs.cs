/*
 * Operation event data that adds an Exception, serialized as a data member. Constructors that take
 * an exception store it, and those without one leave it null. This includes the copy from plain
 * OperationEventArgs, so only a copy from another OperationErrorEventArgs carries the exception
 * across.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public class OperationErrorEventArgs : OperationEventArgs
    {
        public OperationErrorEventArgs()
            : this(null, null)
        {
        }

        public OperationErrorEventArgs(Exception exception)
            : this(null, null)
        {
            Exception = exception;
        }
        
        public OperationErrorEventArgs(
            object context,
            object operation,
            Exception exception) : base(
                context, 
                operation)
        {
            Exception = exception;
        }

        public OperationErrorEventArgs(OperationErrorEventArgs operationProgressEventArgs) : base(operationProgressEventArgs) { this.Exception = operationProgressEventArgs.Exception; }
        
        public OperationErrorEventArgs(
            object context,
            object operation) : base(
                context, 
                operation)
        {
        }

        public OperationErrorEventArgs(OperationEventArgs operationEventArgs) : base(operationEventArgs) { }

        /// <summary>
        /// The protected setter means only derived classes can change the exception after
        /// construction.
        /// </summary>
        [DataMember]
        public Exception Exception { get; protected set; }
    }
}

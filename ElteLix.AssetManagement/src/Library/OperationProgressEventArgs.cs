/*
 * Event data for progress reports: the base Context and Operation plus Total and Current counts,
 * both settable after construction so one instance can be updated and raised again.
 */
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library
{
    [DataContract]
    public class OperationProgressEventArgs : OperationEventArgs
    {
        public OperationProgressEventArgs(object context, object operation, int total, int current)
            : base(context, operation)
        {
            Total = total;
            Current = current;
        }

        /// <summary>
        /// For progress raised without a context; Context and Operation stay null.
        /// </summary>
        public OperationProgressEventArgs(int total, int current)
            : this(null, null, total, current)
        {
        }

        /// <summary>
        /// Copies all four values from another progress report.
        /// </summary>
        public OperationProgressEventArgs(OperationProgressEventArgs operationProgressEventArgs)
            : this(operationProgressEventArgs.Context, operationProgressEventArgs.Operation, operationProgressEventArgs.Total, operationProgressEventArgs.Current)
        {
        }

        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public int Current { get; set; }
    }
}

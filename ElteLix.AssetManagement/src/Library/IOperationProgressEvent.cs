/*
 * Exposes the OperationProgress event, with OperationProgressEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationProgressEvent
    {
        event EventHandler<OperationProgressEventArgs>  OperationProgress;
    }
}

/*
 * Exposes the OperationCompleted event, with OperationCompletedEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationCompletedEvent
    {
        event EventHandler<OperationCompletedEventArgs>    OperationCompleted;
    }
}

/*
 * Exposes the OperationStarted event, with OperationStartedEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationStartedEvent
    {
        event EventHandler<OperationStartedEventArgs>     OperationStarted;
    }
}

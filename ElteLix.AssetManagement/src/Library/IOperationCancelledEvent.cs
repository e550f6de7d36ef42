/*
 * Exposes the OperationCancelled event, with OperationCancelledEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationCancelledEvent
    {
        event EventHandler<OperationCancelledEventArgs>   OperationCancelled;
    }
}

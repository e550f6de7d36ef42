/*
 * Exposes the OperationError event, with OperationErrorEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationErrorEvent
    {
        event EventHandler<OperationErrorEventArgs>   OperationError;
    }
}

/*
 * Operation states numbered from Unknown at 0 to RanToCompletion at 7, plus alias names that reuse
 * those values, and an event for state changes.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public enum OperationState
    {
        Unknown         = 0,

        Idle            = 1,            

        WaitingToRun    = 2,

        Running          = 3,

        WaitingToCancel = 4,

        Canceled        = 5,

        Faulted         = 6,

        RanToCompletion = 7,

        // Names used by AgentDiscovery.
        Ready = Idle,
        /// <summary>
        /// Aliases are equal values: Starting and Started both equal WaitingToRun (2). A switch
        /// therefore cannot list both, and ToString on 2 may return any of those names.
        /// </summary>
        Starting = WaitingToRun,
        Started = WaitingToRun,
        Stopping = WaitingToCancel,
        Cancelling = WaitingToCancel,
        Cancelled = Canceled,
        Failed = Faulted,
        Completed = RanToCompletion,
    }

    public interface IOperationStateChangeEvent
    {
        event EventHandler<OperationStateChangeEventArgs>  OperationStateChanged;
    }
}

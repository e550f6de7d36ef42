/*
 * Runs a delegate only if the operation's cancellation token has not been signalled, optionally
 * after a delay that cancellation cuts short. The wait is on the token's wait handle, so a cancel
 * during the delay ends the wait without running the delegate. After a normal timeout the token is
 * checked again before running. On cancellation the call logs, then either returns (null for
 * functions) or throws OperationCanceledException. The task helper stores the given source on the
 * operation, so these checks use the same token the task was created with.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library
{
    public static class OperationActionsExtensions
    {
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitAny(System.Threading.WaitHandle[],System.Int32)", Justification = "Minimum supported platform is .NET 3.5 SP1")]
        public static TResult ExecuteIfNotCanceledWithDelay<TResult>(
            this IOperationCancelable operation,
            Int32 delay,
            Func<TResult> function,
            Boolean throwIfCancellationRequested) where TResult : class
        {
            // WaitAny returns 0 when the token's handle is signalled, or WaitTimeout after delay
            // milliseconds. A delay of 0 only polls, and Timeout.Infinite waits until
            // cancellation.
            switch (WaitHandle.WaitAny(new WaitHandle[] { operation.CancellationTokenSource.Token.WaitHandle }, delay))
            {
                // A signalled handle means cancellation, so the function never runs in this
                // branch.
                case 0:
                    if (operation.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("[OperationActionsExtensions] (ExecuteIfNotCanceledWithDelay<{0}>) SNMP Ping requests have been requested to stop", typeof (TResult).Name);
                        if (throwIfCancellationRequested) operation.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    break;
                case WaitHandle.WaitTimeout:
                // Any other result is treated like a timeout. Cancellation is checked again here
                // because it can be requested just as the wait finishes.
                default:
                    if (operation.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("[OperationActionsExtensions] (ExecuteIfNotCanceledWithDelay<{0}>) SNMP Ping requests have been requested to stop", typeof(TResult).Name);
                        if (throwIfCancellationRequested) operation.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        return function();
                    }
                    break;
            }

            // Reached whenever the function did not run. The class constraint makes this null,
            // which looks the same as a function that returned null.
            return default(TResult);
        }

        public static TResult ExecuteIfNotCanceled<TResult>(
            this IOperationCancelable operation,
            Func<TResult> function,
            Boolean throwIfCancellationRequested) where TResult : class
        {
            // A zero delay checks the handle once without blocking.
            return operation.ExecuteIfNotCanceledWithDelay(0, function, throwIfCancellationRequested);
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitAny(System.Threading.WaitHandle[],System.Int32)", Justification = "Minimum supported platform is .NET 3.5 SP1")]
        public static void ExecuteIfNotCanceledWithDelay(
            this IOperationCancelable operation,
            Int32 delay,
            Action action,
            Boolean throwIfCancellationRequested)
        {
            // Same flow as the function overload, with nothing returned when the action is
            // skipped.
            switch (WaitHandle.WaitAny(new WaitHandle[] { operation.CancellationTokenSource.Token.WaitHandle }, delay))
            {
                case 0:
                    if (operation.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("[OperationActionsExtensions] (ExecuteIfNotCanceledWithDelay) SNMP Ping requests have been requested to stop");
                        if (throwIfCancellationRequested) operation.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }

                    break;
                case WaitHandle.WaitTimeout:
                default:
                    if (operation.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("[OperationActionsExtensions] (ExecuteIfNotCanceledWithDelay) SNMP Ping requests have been requested to stop");
                        if (throwIfCancellationRequested) operation.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        action();
                    }
                    break;
            }
        }

        public static void ExecuteIfNotCanceled(
            this IOperationCancelable operation,
            Action action,
            Boolean throwIfCancellationRequested)
        {
            operation.ExecuteIfNotCanceledWithDelay(0, action, throwIfCancellationRequested);
        }

        public static Task CreateTaskWithCancellationTokenSource(
           this IOperationCancelable operation,
           CancellationTokenSource cancellationTokenSource,
           Action action)
        {
            // Replaces any source the operation held before. The task is created unstarted, and if
            // the token is cancelled before it starts, the task is cancelled rather than run.
            operation.CancellationTokenSource = cancellationTokenSource;
            return new Task(() => action(), operation.CancellationTokenSource.Token);
        }
    }
}

/*
 * Exposes a settable CancellationTokenSource so callers can share or replace it.
 */
using System.Threading;

namespace ElteLix.AssetManagement.Library
{
    public interface IOperationCancelable
    {
        CancellationTokenSource     CancellationTokenSource { get; set; }
    }
}

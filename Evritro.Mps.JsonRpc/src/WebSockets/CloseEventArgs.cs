/*
 * Carries a close code and reason; a reason of "Forbidden" delays reconnecting 1800 seconds.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class CloseEventArgs : EventArgs
    {
        public int Code { get; }
        public string Reason { get; }

        public CloseEventArgs(int code, string reason)
        {
            Code = code;
            Reason = reason;
        }
    }
}

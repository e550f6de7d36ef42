/*
 * Lets code on one thread share per-operation HTTP hooks and conditional-request values:
 * constructing an instance makes it the thread's Current, and disposing clears it.
 */
using System;
using System.Net;

namespace ElteLix.PrintAgent.Communication
{
    public sealed class ChannelOperationContext : IDisposable
    {
        /// <summary>
        /// Each thread has its own slot, so a context created on one thread is not visible through
        /// Current on another.
        /// </summary>
        [ThreadStatic]
        static ChannelOperationContext current;

        public ChannelOperationContext()
        {
            current = this;
        }

        public static ChannelOperationContext Current { get { return current; } }

        public Action<HttpWebRequest> BeforeSendingRequest { get; set; }

        public Action<HttpWebResponse> AfterReceivingResponse { get; set; }

        public DateTime? IfModifiedSince { get; set; }
        public string IfNoneMatch { get; set; }

        public DateTime? SettingsLastModified { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public void Dispose()
        {
            // Sets the slot to null rather than restoring an earlier context, so after an inner
            // context is disposed, Current is null.
            current = null;
        }
    }
}

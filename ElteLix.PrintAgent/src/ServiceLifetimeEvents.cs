/*
 * Lets the service host signal start and stop through two events; raising one with no subscribers
 * does nothing.
 */
using System;

namespace ElteLix.PrintAgent
{
    public sealed class ServiceLifetimeEvents : IServiceLifetimeEvents
    {
        public void RaiseServiceStarting()
        {
            ServiceStarting?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseServiceStopping()
        {
            ServiceStopping?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ServiceStarting;
        public event EventHandler ServiceStopping;
    }
}

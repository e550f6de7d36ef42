using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The set of events that the service has when it is starting and stopping.
    /// </summary>
    public interface IServiceLifetimeEvents
    {
        /// <summary>
        /// The event raised when the service starts.
        /// </summary>
        event EventHandler ServiceStarting;

        /// <summary>
        /// The event raised when the service stops.
        /// </summary>
        event EventHandler ServiceStopping;
    }
}

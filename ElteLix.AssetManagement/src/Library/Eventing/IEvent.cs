using System;

namespace ElteLix.AssetManagement.Library.Eventing
{
    /// <summary>
    ///  Represents an event that occurred.
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// Unique value for this event.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// Time of event; specified in UTC.
        /// </summary>
        DateTime EventTimeUtc { get; }

        /// <summary>
        /// Event identifier. Subscribers use this value to filter events.
        /// </summary>
        Uri EventUri { get; }

        /// <summary>
        /// Associated data.
        /// </summary>
        string EventData { get; }

        /// <summary>
        /// Associated EventArgs.
        /// </summary>
        EventArgs EventArgs { get; }
    }
}

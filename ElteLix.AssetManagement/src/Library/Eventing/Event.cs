/*
 * Represents one published event: a URI that subscribers filter on, optional text data and
 * EventArgs, plus an upper-case GUID identifier and a UTC timestamp that are stamped on
 * construction and again before deserialization fills the object.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public class Event : IEvent
    {
        public Event()
        {
            OnDeserializing(new StreamingContext());
        }

        public string Identifier { get; set; }

        public DateTime EventTimeUtc { get; set; }

        public Uri EventUri { get; set; }

        public string EventData { get; set; }

        public EventArgs EventArgs { get; set; }

        [OnDeserializing]
        private void OnDeserializing(
            StreamingContext streamingContext)
        {
            this.Identifier = Guid.NewGuid().ToString().ToUpper();
            this.EventTimeUtc = DateTime.UtcNow;
        }
    }
}

using System;

namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// Carries one value of type T. The parameterless constructor leaves EventData at default(T).
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T eventData)
        {
            this.EventData = eventData;
        }

        public EventArgs()
        {
            
        }

        /// <summary>
        /// Custom event data indicating what has occurred
        /// </summary>
        public T EventData { get; set; }
    }
}

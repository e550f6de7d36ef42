namespace ElteLix.Library
{
using System;

/// <summary>
/// Event arguments that carry an arbitrary object.
/// </summary>
/// <typeparam name="T">The type of the argument.</typeparam>
public class EventArgs<T> : EventArgs
{
    /// <summary>
    /// Stores the payload; EventData can be reassigned later by handlers.
    /// </summary>
    public EventArgs(T eventData)
    {
        this.EventData = eventData;
    }

    /// <summary>
    /// Leaves EventData at default(T).
    /// </summary>
    public EventArgs()
    {
    }

    public T EventData { get; set; }
}
}

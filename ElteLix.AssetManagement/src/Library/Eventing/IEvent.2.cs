/*
 * A constant for the eventing contracts namespace, plus a mutable event record holding an
 * identifier, a UTC time, a URI, a string payload and an EventArgs.
 */
using System;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public static class Constants
    {
        public const string     EventingContractsNamespace = "http://schemas.vendor.example/ElteLix/Eventing";
    }

    public interface IEvent
    {
        string  Identifier { get; set; }
        DateTime    EventTimeUtc { get; set; }

        Uri         EventUri { get; set; }
        string      EventData { get; set; }
        EventArgs   EventArgs { get; set; }
    }
}

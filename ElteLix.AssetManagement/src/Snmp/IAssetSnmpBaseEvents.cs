/*
 * Four single-event interfaces let a class declare separately that it raises notifications when an
 * SNMP value or table fetch starts and when a value or table response arrives, each with its own
 * event-args type.
 */
using System;

namespace ElteLix.AssetManagement.Snmp
{
    public interface IAssetSnmpOnValueResponseReceived
    {
        event EventHandler<SnmpOnValueResponseEventArgs> AssetSnmpOnValueResponseReceived;
    }

    public interface IAssetSnmpOnTableResponseReceived
    {
        event EventHandler<SnmpOnTableResponseEventArgs> AssetSnmpOnTableResponseReceived;
    }

    public interface IAssetSnmpGetValueStartedEvent
    {
        event EventHandler<AssetSnmpGetEventArgs> AssetSnmpGetValueStarted;
    }

    public interface IAssetSnmpGetTableStartedEvent
    {
        event EventHandler<AssetSnmpTableEventArgs> AssetSnmpGetTableStarted;
    }
}

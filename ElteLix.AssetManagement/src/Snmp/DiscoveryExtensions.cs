/*
 * Reads the request message that a SharpSnmpLib Discovery object keeps in its non-public
 * "_discovery" field, using reflection.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Instrumentation;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Reflection;

namespace ElteLix.AssetManagement.Snmp
{
    internal static class DiscoveryExtensions
    {
        /// <summary>
        /// Lazy performs the reflection lookup once, on first use, and shares the FieldInfo across
        /// threads and calls.
        /// </summary>
        private static readonly Lazy<FieldInfo> DiscoveryRequestField = new Lazy<FieldInfo>(
            () => typeof(Discovery).GetField("_discovery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance));

        public static ISnmpMessage GetRequestMessage(this Discovery discovery)
        {
            if (discovery == null) throw new ArgumentNullException(nameof(discovery));
            var discoveryRequestField = DiscoveryRequestField.Value;
            // A missing field throws here instead of returning null; a field holding something
            // other than an ISnmpMessage yields null from the as cast.
            if (discoveryRequestField == null) throw new NullReferenceException("Failed to get 'Discovery' request message field'");

            return discoveryRequestField.GetValue(discovery) as ISnmpMessage;
        }
    }
}

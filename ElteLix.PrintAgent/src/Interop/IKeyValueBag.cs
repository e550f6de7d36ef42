/*
 * COM dual interface for a bag of values keyed by string, used for the agent's settings and for
 * SNMP information.
 */
using System;

using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Interface for the key-value bag.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("cccc7fcc-ebfa-474d-b7b3-ddebd36bfe72")]
	public interface IKeyValueBag
	{
        [Description("Get all the keys")]
        string[] GetKeys();

        [Description("Get whether the bag contains the specified key")]
        bool ContainsKey(string key);

        /// <summary>
        /// Values come back as object, so callers must know the type or use GetValueAsString.
        /// </summary>
        [Description("Get the value by a key")]
        object GetValue(string key);

        [Description("Get the value as string by a key")]
        string GetValueAsString(string key);

        /// <summary>
        /// Only string values can be set through this interface.
        /// </summary>
        [Description("Set a string value to the key")]
        void SetStringValue(string key, string value);
    }
}

/*
 * Captures Windows printer diagnostics: driver, port monitor and print processor details, server
 * and share, and the port configuration. PortConfig holds a Registry of Keys, each with
 * TypedValues whose name, type and value are all text, next to a FunctionDiscovery entry. Every
 * member of Windows is optional and is omitted when null or zero.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Windows
    {
        /// <summary>
        /// An Attributes value of 0 is omitted, because it equals the default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Attributes { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DriverDescription { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DriverCompanyName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DriverVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PortName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MonitorName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MonitorDescription { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MonitorCompanyName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MonitorVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ProcessorName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ServerName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get; set; }

        /// <summary>
        /// When no port configuration is set, the whole Registry and FunctionDiscovery subtree is
        /// left out.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PortConfig PortConfig { get; set; }
    }

    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class PortConfig
    {
        [DataMember(EmitDefaultValue = false)]
        public Registry Registry { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public FunctionDiscovery FunctionDiscovery { get; set; }
    }

    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Registry
    {
        [DataMember(EmitDefaultValue = false)]
        public Key[] Keys { get; set; }
    }

    /// <summary>
    /// A registry key by name with its values; both members must be present when read.
    /// </summary>
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Key
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(IsRequired = true)]
        public TypedValue[] Values { get; set; }
    }

    /// <summary>
    /// Type is free text rather than an enum, so any type name passes through unchanged, and Value
    /// holds the value as text.
    /// </summary>
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class TypedValue
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(IsRequired = true)]
        public string Type { get; set; }

        [DataMember(IsRequired = true)]
        public string Value { get; set; }
    }
}

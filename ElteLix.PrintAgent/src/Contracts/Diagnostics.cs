/*
 * Models diagnostic details gathered for a printer. A Diagnostics root holds optional Windows and
 * Mac sections, both dropped from output when null. The Windows section carries driver, port,
 * monitor, processor and sharing strings plus a PortConfig. That PortConfig holds registry keys
 * with typed values and function discovery name/value pairs. Every value except Attributes is kept
 * as a string, so no parsing or type checking happens in these classes.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Diagnostics
    {
        Windows windows;
        Mac mac;

        [DataMember(EmitDefaultValue=false)]
        public Windows Windows { get { return windows; } set { windows = value; } }
        [DataMember(EmitDefaultValue = false)]
        public Mac Mac { get { return mac; } set { mac = value; } }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Windows
    {
        int printerAttributes;
        string printerDriverDescription;
        string printerDriverCompanyName;
        string printerDriverVersion;
        string printerPortName;
        string printerMonitorName;
        string printerMonitorDescription;
        string printerMonitorCompanyName;
        string printerMonitorVersion;
        string printerProcessorName;
        string printerServerName;
        string printerShareName;
        PortConfig printerPortConfig;

        /// <summary>
        /// With EmitDefaultValue false an Attributes value of 0 is not written, and an absent
        /// element reads back as 0, so zero and missing look the same to a receiver.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Attributes { get { return printerAttributes; } set { printerAttributes = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DriverDescription { get { return printerDriverDescription; } set { printerDriverDescription = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DriverCompanyName { get { return printerDriverCompanyName; } set { printerDriverCompanyName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DriverVersion { get { return printerDriverVersion; } set { printerDriverVersion = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string PortName { get { return printerPortName; } set { printerPortName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string MonitorName { get { return printerMonitorName; } set { printerMonitorName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string MonitorDescription { get { return printerMonitorDescription; } set { printerMonitorDescription = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string MonitorCompanyName { get { return printerMonitorCompanyName; } set { printerMonitorCompanyName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string MonitorVersion { get { return printerMonitorVersion; } set { printerMonitorVersion = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string ProcessorName { get { return printerProcessorName; } set { printerProcessorName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string ServerName { get { return printerServerName; } set { printerServerName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get { return printerShareName; } set { printerShareName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public PortConfig PortConfig { get { return printerPortConfig; } set { printerPortConfig = value; } }
    }

    /// <summary>
    /// Groups two independent sources of port settings; either, both or neither may be present, and
    /// a null one is omitted.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PortConfig
    {
        Registry portRegistry;
        FunctionDiscovery portFunctionDiscovery;

        [DataMember(EmitDefaultValue = false)]
        public Registry Registry { get { return portRegistry; } set { portRegistry = value; } }
        [DataMember(EmitDefaultValue = false)]
        public FunctionDiscovery FunctionDiscovery { get { return portFunctionDiscovery; } set { portFunctionDiscovery = value; } }
    }

    /// <summary>
    /// Only a null Keys array is skipped; an empty array is not the default value, so it is still
    /// written as an empty element.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Registry
    {
        Key[] portRegistryKeys;

        [DataMember(EmitDefaultValue = false)]
        public Key[] Keys { get { return portRegistryKeys; } set { portRegistryKeys = value; } }
    }

    /// <summary>
    /// Both members are required, so a Key received without a Values element fails deserialization,
    /// while a present but empty list is accepted.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Key
    {
        string keyName;
        TypedValue[] keyValues;

        [DataMember(IsRequired = true)]
        public string Name { get { return keyName; } set { keyName = value; } }
        [DataMember(IsRequired = true)]
        public TypedValue[] Values { get { return keyValues; } set { keyValues = value; } }
    }

    /// <summary>
    /// All three strings are required; Type travels as text beside Value, and nothing here converts
    /// Value or checks it against Type.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class TypedValue
    {
        string valueName;
        string valueType;
        string valueValue;

        [DataMember(IsRequired = true)]
        public string Name { get { return valueName; } set { valueName = value; } }
        [DataMember(IsRequired = true)]
        public string Type { get { return valueType; } set { valueType = value; } }
        [DataMember(IsRequired = true)]
        public string Value { get { return valueValue; } set { valueValue = value; } }
    }

    /// <summary>
    /// Values is omitted when null, unlike Key.Values, which must be present.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class FunctionDiscovery
    {
        FunctionDiscoveryValue[] fdValues;

        [DataMember(EmitDefaultValue = false)]
        public FunctionDiscoveryValue[] Values { get { return fdValues; } set { fdValues = value; } }
    }

    /// <summary>
    /// Each pair needs both Name and Value on deserialization; the array keeps repeated names as
    /// separate entries without merging them.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class FunctionDiscoveryValue
    {
        string fdName;
        string fdValue;

        [DataMember(IsRequired = true)]
        public string Name { get { return fdName; } set { fdName = value; } }
        [DataMember(IsRequired = true)]
        public string Value { get { return fdValue; } set { fdValue = value; } }
    }
    
    /// <summary>
    /// Holds three optional strings named for CUPS fields (backend, device URI, device name); each
    /// is omitted when null.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Mac
    {
        string printerCUPSBackend;
        string printerDeviceURI;
        string printerDeviceName;

        [DataMember(EmitDefaultValue = false)]
        public string CUPSBackend { get { return printerCUPSBackend; } set { printerCUPSBackend = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DeviceURI { get { return printerDeviceURI; } set { printerDeviceURI = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DeviceName { get { return printerDeviceName; } set { printerDeviceName = value; } }
    }
}

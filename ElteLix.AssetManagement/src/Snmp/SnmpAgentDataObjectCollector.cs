using System;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Snmp
{
    /// <summary>
    /// A complex type to define the data properties required by the snmp agent to retrieve configuration data (ie uptime, location,...).
    /// </summary>
    public class SnmpAgentDataObjectCollector
    {
        public string Name { get; set; }

        public ObjectIdentifier ObjectIdenitfier { get; set; }

        public Library.Snmp.ISnmpVariableConverter Converter { get; set; }

        #region UpdateBehavior
        // an operator-controlled behavior to prevent duplicate variable retrievals.  For example, in multiple collectors
        // a fixed list of properties, such as location, will need to be applied.  This should be obtained once.
        public bool IgnoreIfAlreadyCollected { get; set; }
        #endregion
    }
}

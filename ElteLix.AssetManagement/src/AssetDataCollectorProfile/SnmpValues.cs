using System;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class SnmpValues
    {
        private SnmpValue[] snmpValueField;

        private SnmpValuesMode modeField;

        private string communityField;

        public SnmpValues()
        {
            this.modeField = SnmpValuesMode.Specified;
        }

        [System.Xml.Serialization.XmlElement("SnmpValue")]
        public SnmpValue[] SnmpValue
        {
            get
            {
                return this.snmpValueField;
            }
            set
            {
                this.snmpValueField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.DefaultValue(SnmpValuesMode.Specified)]
        public SnmpValuesMode mode
        {
            get
            {
                return this.modeField;
            }
            set
            {
                this.modeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string community
        {
            get
            {
                return this.communityField;
            }
            set
            {
                this.communityField = value;
            }
        }
    }
}

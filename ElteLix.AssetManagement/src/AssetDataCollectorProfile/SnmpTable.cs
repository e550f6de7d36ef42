using System;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class SnmpTable
    {
        private SnmpColumn[] snmpColumnField;

        private string nameField;

        private string tableidentifierField;

        private SnmpValueAlreadycollected alreadycollectedField;

        private bool alreadycollectedFieldSpecified;

        private string communityField;

        public SnmpTable()
        {
            this.alreadycollectedField = SnmpValueAlreadycollected.Collect;
        }

        [System.Xml.Serialization.XmlElement("SnmpColumn")]
        public SnmpColumn[] SnmpColumn
        {
            get
            {
                return this.snmpColumnField;
            }
            set
            {
                this.snmpColumnField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string tableidentifier
        {
            get
            {
                return this.tableidentifierField;
            }
            set
            {
                this.tableidentifierField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.DefaultValue(SnmpValueAlreadycollected.Collect)]
        public SnmpValueAlreadycollected alreadycollected
        {
            get
            {
                return this.alreadycollectedField;
            }
            set
            {
                this.alreadycollectedField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool alreadycollectedSpecified
        {
            get
            {
                return this.alreadycollectedFieldSpecified;
            }
            set
            {
                this.alreadycollectedFieldSpecified = value;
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

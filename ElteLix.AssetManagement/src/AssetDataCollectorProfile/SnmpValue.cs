using System;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Snmp;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class SnmpValue : ISnmpAssetDataValueCollectionObject, ISnmpAssetDataCollectionObject
    {
        private string nameField;

        private string objectidentifierField;

        private string datatypeField;

        private string displayhintField;

        private string typenameField;

        private SnmpValueAlreadycollected alreadycollectedField;

        private bool alreadycollectedFieldSpecified;

        public SnmpValue()
        {
            this.alreadycollectedField = SnmpValueAlreadycollected.Collect;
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
        public string objectidentifier
        {
            get
            {
                return this.objectidentifierField;
            }
            set
            {
                this.objectidentifierField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string datatype
        {
            get
            {
                return this.datatypeField;
            }
            set
            {
                this.datatypeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string displayhint
        {
            get
            {
                return this.displayhintField;
            }
            set
            {
                this.displayhintField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string typename
        {
            get
            {
                return this.typenameField;
            }
            set
            {
                this.typenameField = value;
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
    }
}

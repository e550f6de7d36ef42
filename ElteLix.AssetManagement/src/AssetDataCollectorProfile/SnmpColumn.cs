using System;
using ElteLix.AssetManagement.Snmp;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class SnmpColumn : ISnmpAssetDataCollectionObject
    {
        private string nameField;

        private string datatypeField;

        private string displayhintField;

        private string typenameField;

        private string columnidentifierField;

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

        /// <remarks/>
        [System.Xml.Serialization.XmlAttribute]
        public string columnidentifier
        {
            get
            {
                return this.columnidentifierField;
            }
            set
            {
                this.columnidentifierField = value;
            }
        }
        public string objectidentifier
        {
            get 
            {
                return this.columnidentifier;
            }
        }

    }
}

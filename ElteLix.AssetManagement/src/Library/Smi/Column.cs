using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ElteLix.AssetManagement.Library.Smi
{
    #region Column
    /// <summary>
    /// <object name="Column" type="container">
    ///     <p>
    ///         Represents a "column" object in the MIB.
    ///         Columns have syntax, notation, an access type, status, and description.
    ///     </p>
    /// </object>
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [DebuggerDisplay("Column: {Name} :: {Oid}")]
    [XmlType(AnonymousType = true)]
    [XmlRoot("column", Namespace = "", IsNullable = false)]
    public class Column
        : ISmiObjects, ITextualConvention, IXmlDeserializedCallback
    { // Derived functionality to the well documented Smidge schema
        private ITextualConvention textualConventionProvider = null;

        #region IXmlDeserializedCallback Members

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            // An inline typedef in the syntax gets its callback here, so its convention is set.
            (this.Syntax != null ? this.Syntax.Item : null).As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());

            if (!String.IsNullOrEmpty(this.Format))
            {
                if (Regex.IsMatch(this.Format, @"^[box]|^d(-\d+)?$", RegexOptions.Multiline))
                {   // No field descriptors, starts with valid character for conversion
                    this.textualConventionProvider = new IntegerTextualConvention(this.Format);
                }
                else if (Regex.IsMatch(this.Format, @"^((\*\d)?(\d+[atdox])[^\*\d]{0,2})+$", RegexOptions.Multiline))
                {   // Field descriptors only
                    this.textualConventionProvider = new StringTextualConvention(this.Format);
                }
            }
        }

        #endregion

        #region ISmiObjects Members

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(this.Oid)) { Value = this };
            }
        }
        #endregion

        #region ITextualConvention Members

        object ITextualConvention.Format(ISnmpData data)
        {
            ITextualConvention tc = this.textualConventionProvider ?? this.Syntax.As<ITextualConvention>();
            return (null == tc) ? DefaultTextualConvention.Instance.Format(data) : tc.Format(data);
        }

        #endregion

        public Column()
        {
            this.Syntax = new Syntax();
            this.Status = columnStatus.current;
        }

        /// <summary>
        /// <object name="syntax" type="element" schema="Smidge">
        ///     <p>
        ///         Defines the type and values permitted for the accompanying object.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("syntax", Order = 0)]
        public Syntax Syntax { get; set; }

        /// <summary>
        /// <object name="access" type="element" schema="Smidge">
        ///     <p>
        ///         Declares the access rights for the accompanying object.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("access", Order = 1)]
        public string Access { get; set; }

        /// <summary>
        /// <object name="default" type="element" schema="Smidge">
        ///     <p>
        ///         Defines the default value for the accompanying element.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("default", Order = 2)]
        public string Default { get; set; }

        /// <summary>
        /// <object name="format" type="element" schema="Smidge">
        ///     <p>
        ///         Defines the textual convention used to represent the object's value.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("format", Order = 3)]
        public string Format { get; set; }

        /// <summary>
        /// <object name="units" type="element" schema="Smidge">
        ///     <p>
        ///         Defines the value's scale.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("units", Order = 4)]
        public string Units { get; set; }

        /// <summary>
        /// <object name="description" type="element" schema="Smidge">
        ///     <p>
        ///         Documentation for the object.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("description", Order = 5)]
        public string Description { get; set; }

        /// <summary>
        /// <object name="reference" type="element" schema="Smidge">
        ///     <p>
        ///         Reference for the object.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("reference", Order = 6)]
        public string reference { get; set; }

        /// <summary>
        /// <object name="name" type="attribute" schema="Smidge">
        ///     <p>
        ///         The object's designation.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// <object name="oid" type="attribute" schema="Smidge">
        ///     <p>
        ///         The object's numeric identifier.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("oid")]
        public string Oid { get; set; }

        /// <summary>
        /// <object name="status" type="attribute" schema="Smidge">
        ///     <p>
        ///         Defines an object's status.
        ///     </p>
        ///     <p>
        ///         Possible values are: <literal>current</literal>, <literal>deprecated</literal> and <literal>obsolete</literal>.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("status")]
        [DefaultValue(columnStatus.current)]
        public columnStatus Status { get; set; }
    }
    #endregion Column
}

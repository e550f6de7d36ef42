using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Smi
{
    [GeneratedCodeAttribute("xsd", "1.0")]
    [SerializableAttribute()]
    [DebuggerDisplay("Column: {Name} :: {Oid}")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute("column", Namespace = "", IsNullable = false)]
    public class Column : ISmiObjects, ITextualConvention, IXmlDeserializedCallback
    {
        public Column()
        {
            Syntax = new Syntax();
            Status = columnStatus.current;
        }

        [XmlElementAttribute("syntax", Order = 0)]
        public Syntax Syntax { get; set; }

        [XmlElementAttribute("access", Order = 1)]
        public string Access { get; set; }

        [XmlElementAttribute("default", Order = 2)]
        public string Default { get; set; }

        [XmlElementAttribute("format", Order = 3)]
        public string Format { get; set; }

        [XmlElementAttribute("units", Order = 4)]
        public string Units { get; set; }

        [XmlElementAttribute("description", Order = 5)]
        public string Description { get; set; }

        [XmlElementAttribute("reference", Order = 6)]
        public string reference { get; set; }

        [XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [XmlAttributeAttribute("status")]
        [DefaultValue(columnStatus.current)]
        public columnStatus Status { get; set; }

        private ITextualConvention textualConventionProvider;

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            if (!string.IsNullOrEmpty(Format))
            {
                if (Regex.IsMatch(Format, @"^[box]|^d(-\d+)?$", RegexOptions.Multiline))
                {
                    textualConventionProvider = new IntegerTextualConvention(Format);
                    return;
                }

                if (Regex.IsMatch(Format, @"^((\*\d)?(\d+[atdox])[^\*\d]{0,2})+$", RegexOptions.Multiline))
                {
                    textualConventionProvider = new StringTextualConvention(Format);
                    return;
                }
            }
        }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };
            }
        }

        object ITextualConvention.Format(ISnmpData data)
        {
            var provider = textualConventionProvider ?? this.Syntax.As<ITextualConvention>();
            if (provider == null)
            {
                return DefaultTextualConvention.Instance.Format(data);
            }

            return provider.Format(data);
        }
    }
}

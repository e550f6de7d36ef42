namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;

    [Serializable]
    [DebuggerDisplay("Typedef: [{Status}] {Name} => {Parent}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("typedef", Namespace = "", IsNullable = false)]
    public class Typedef : ITextualConvention, IXmlDeserializedCallback
    {
        ITextualConvention textualConventionProvider;

        public Typedef()
        {
            this.NamedNumber = new List<NamedNumber>();
            this.Ranges = new List<Range>();
            this.Parent = new Parent();
            
            this.Name = string.Empty;
            this.Status = typedefStatus.current;
        }

        [System.Xml.Serialization.XmlElementAttribute("parent", Order = 0)]
        public Parent Parent { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("range", Order = 1)]
        public List<Range> Ranges { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("namednumber", Order = 2)]
        public List<NamedNumber> NamedNumber { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("default", Order = 3)]
        public string Default { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("format", Order = 4)]
        public string Format { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("units", Order = 5)]
        public string Units { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 6)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 7)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        [DefaultValue("")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("basetype")]
        public string BaseType { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(typedefStatus.current)]
        public typedefStatus Status { get; set; }

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            if (!string.IsNullOrEmpty(this.Format))
            {
                if (Regex.IsMatch(this.Format, @"^[box]|^d(-\d+)?$", RegexOptions.Multiline))
                {
                    // Integer Conventions
                    // x -> hexadecimal 
                    // d -> decimal  [positive decimal exponent of decimal point]
                    // o -> octal 
                    this.textualConventionProvider = new IntegerTextualConvention(Format);

                }
                else if (Regex.IsMatch(this.Format, @"^((\*\d)?(\d+[atdox])[^\*\d]{0,2})+$", RegexOptions.Multiline))
                {
                    // String Conventions
                    // t -> UTF-8 string                                                  [no decimal exponent]
                    // a -> NVT ASCII string (use \n for newline)                         [no decimal exponent]
                    // d -> decimal string and optional decimal exponent defaults to zero [no optional *N notation]
                    // x -> hexadecimal string                                            [no decimal exponent]
                    // o -> octal string                                                  [no decimal exponent]

                    this.textualConventionProvider = new StringTextualConvention(Format);
                }
            }
            else if (NamedNumber != null && NamedNumber.Count > 0)
            {
                this.textualConventionProvider = new NamedNumberTextualConvention(this.NamedNumber);
            }
        }

        /// <summary>
        /// Formats the specified values.
        /// </summary>
        /// <param name="data">The data.</param>
        object ITextualConvention.Format(ISnmpData data)
        {
            return (textualConventionProvider ?? DefaultTextualConvention.Instance).Format(data);
        }

    }
}

namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    [Serializable]
    [DebuggerDisplay("Scalar: {Name} :: {Oid}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("scalar", Namespace = "", IsNullable = false)]
    public class Scalar : ISmiObjects, ITextualConvention, IXmlDeserializedCallback
    {
        ITextualConvention textualConventionProvider;

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            // An inline typedef in the syntax gets its callback here, so its convention is set.
            (this.Syntax != null ? this.Syntax.Item : null).As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());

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
        }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };
            }
        }

        /// <summary>
        /// Formats the specified values.
        /// </summary>
        /// <param name="data">The data.</param>
        object ITextualConvention.Format(ISnmpData data)
        {
            //
            // TextualConvention Formatting Precedence
            // 1) Explicit / Defined Format Property
            // 2) Defined TypeDef (Format Property)
            // 3) Defined Type   (Format Property)
            // 4) Defaulted Type (none of the above, use default TC)
            //
            return (textualConventionProvider ?? this.Syntax.As<ITextualConvention>())
                            .IfNull(() => DefaultTextualConvention.Instance)
                            .Format(data);
        }

        public Scalar()
        {
            this.Syntax = new Syntax();
            this.Status = scalarStatus.current;
        }

        [System.Xml.Serialization.XmlElementAttribute("syntax", Order = 0)]
        public Syntax Syntax { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("access", Order = 1)]
        public string Access { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("default", Order = 2)]
        public string Default { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("format", Order = 3)]
        public string Format { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("units", Order = 4)]
        public string Units { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 5)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 6)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(scalarStatus.current)]
        public scalarStatus Status { get; set; }
    }
}

namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    [Serializable]
    [DebuggerDisplay("Syntax: {Item}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("syntax", Namespace = "", IsNullable = false)]
    public class Syntax : ITextualConvention
    {
        [System.Xml.Serialization.XmlElementAttribute("type", typeof(Type), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("typedef", typeof(Typedef), Order = 0)]
        public object Item { get; set; }

        /// <summary>
        /// Formats the specified values.
        /// </summary>
        /// <param name="data">The data.</param>
        object ITextualConvention.Format(ISnmpData data)
        {
            return (Item.As<ITextualConvention>() ?? DefaultTextualConvention.Instance)
                        .Format(data);
        }
    }
}

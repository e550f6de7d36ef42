namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    [Serializable]
    [DebuggerDisplay("Type: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("type", Namespace = "", IsNullable = false)]
    public class Type : ITextualConvention
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "module")]
        public string Module { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Formats the specified values.
        /// </summary>
        /// <param name="data">The data.</param>
        object ITextualConvention.Format(ISnmpData data)
        {
            if (data == null)
                return null;

            switch (this.Name)
            {
                case "INTEGER":
                case "OCTET STRING":
                case "OBJECT IDENTIFIER":
                    {
                        return DefaultTextualConvention.Instance.Format(data);
                    }
            }

            SystemManagementInformation module = SmiDirectory.Instance.Module(this.Module);

            if (module != null)
            {
                return (module.Typedefs.
                    FirstOrDefault(td => string.Compare(td.Name, this.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    .As<ITextualConvention>() ?? DefaultTextualConvention.Instance)
                    .Format(data);
            }

            return null;
        }
    }
}

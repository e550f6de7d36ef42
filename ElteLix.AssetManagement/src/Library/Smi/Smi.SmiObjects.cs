namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.SnmpTypes;
    using ElteLix.AssetManagement.Library.SnmpTypes.TextualConventions;

    [XmlType(AnonymousType=true)]
    [XmlRoot("scalar", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Scalar: {Name} :: {Oid}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Scalar : ISmiObjects, ITextualConvention, IXmlDeserializedCallback
    {
        private ITextualConvention textualConventionProvider;

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            var inlineTypedef = (this.Syntax != null ? this.Syntax.Item : null) as IXmlDeserializedCallback;
            if (inlineTypedef != null)
            {
                inlineTypedef.OnXmlDeserialized();
            }

            if (!string.IsNullOrEmpty(Format))
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(Format, @"^[box]|^d(-\d+)?$", System.Text.RegularExpressions.RegexOptions.Multiline))
                {
                    textualConventionProvider = new IntegerTextualConvention(Format);
                    return;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(Format, @"^((\*\d)?(\d+[atdox])[^\*\d]{0,2})+$", System.Text.RegularExpressions.RegexOptions.Multiline))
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
            return (textualConventionProvider ?? this.Syntax.As<ITextualConvention>())
                        .IfNull(() => DefaultTextualConvention.Instance)
                        .Format(data);
        }

        public Scalar()
        {
            this.Syntax = new Syntax();
            this.Status = scalarStatus.current;
        }

        [XmlElement("syntax", Order=0)]
        public Syntax Syntax { get; set; }

        [XmlElement("access", Order=1)]
        public string Access { get; set; }

        [XmlElement("default", Order=2)]
        public string Default { get; set; }

        [XmlElement("format", Order=3)]
        public string Format { get; set; }

        [XmlElement("units", Order=4)]
        public string Units { get; set; }

        [XmlElement("description", Order=5)]
        public string Description { get; set; }

        [XmlElement("reference", Order=6)]
        public string Reference { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("oid")]
        public string Oid { get; set; }

        [XmlAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(scalarStatus.current)]
        public scalarStatus Status { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("range", Namespace="", IsNullable=false)]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Range
    {
        [XmlAttribute(AttributeName="min")]
        public string Min { get; set; }

        [XmlAttribute(AttributeName="max")]
        public string Max { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("namednumber", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("NamedNumber: {Name} = {Number}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class NamedNumber
    {
        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName="number")]
        public string Number { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("parent", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Parent: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Parent
    {
        [XmlAttribute(AttributeName="module")]
        public string Module { get; set; }

        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("type", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Type: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Type : ITextualConvention
    {
        [XmlAttribute(AttributeName="module")]
        public string Module { get; set; }

        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }

        object ITextualConvention.Format(ISnmpData data)
        {
            if (data == null)
            {
                return null;
            }

            switch (this.Name)
            {
                case "INTEGER": return DefaultTextualConvention.Instance.Format(data);
                case "OCTET STRING": return DefaultTextualConvention.Instance.Format(data);
                case "OBJECT IDENTIFIER": return DefaultTextualConvention.Instance.Format(data);
            }

            var module = SmiDirectory.Instance.Module(this.Module);

            if (module != null)
            {
                return (module.Typedefs.FirstOrDefault(td => String.Compare(td.Name, this.Name, StringComparison.InvariantCultureIgnoreCase) == 0).As<ITextualConvention>() ?? DefaultTextualConvention.Instance).Format(data);
            }
            return null;
        }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("syntax", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Syntax: {Item}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Syntax : ITextualConvention
    {
        [XmlElement("type", typeof(Type), Order=0)]
        [XmlElement("typedef", typeof(Typedef), Order=0)]
        public object Item { get; set; }

        object ITextualConvention.Format(ISnmpData data)
        {
            return (Item.As<ITextualConvention>() ?? DefaultTextualConvention.Instance).Format(data);
        }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("typedef", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Typedef: [{Status}] {Name} => {Parent}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Typedef : ITextualConvention, IXmlDeserializedCallback
    {
        private ITextualConvention textualConventionProvider;

        public Typedef()
        {
            this.NamedNumber = new System.Collections.Generic.List<NamedNumber>();
            this.Ranges = new System.Collections.Generic.List<Range>();
            this.Parent = new Parent();
            this.Name = "";
            this.Status = typedefStatus.current;
        }

        [XmlElement("parent", Order=0)]
        public Parent Parent { get; set; }

        [XmlElement("range", Order=1)]
        public System.Collections.Generic.List<Range> Ranges { get; set; }

        [XmlElement("namednumber", Order=2)]
        public System.Collections.Generic.List<NamedNumber> NamedNumber { get; set; }

        [XmlElement("default", Order=3)]
        public string Default { get; set; }

        [XmlElement("format", Order=4)]
        public string Format { get; set; }

        [XmlElement("units", Order=5)]
        public string Units { get; set; }

        [XmlElement("description", Order=6)]
        public string Description { get; set; }

        [XmlElement("reference", Order=7)]
        public string Reference { get; set; }

        [XmlAttribute("name")]
		[System.ComponentModel.DefaultValueAttribute("")]
        public string Name { get; set; }

        [XmlAttribute("basetype")]
        public string BaseType { get; set; }

        [XmlAttribute("status")]
		[System.ComponentModel.DefaultValueAttribute(typedefStatus.current)]
        public typedefStatus Status { get; set; }

        void IXmlDeserializedCallback.OnXmlDeserialized()
        {
            const string integerFormat = @"^[box]|^d(-\d+)?$";
            const string octetStringFormat = @"^((\*\d)?(\d+[atdox])[^\*\d]{0,2})+$";

            if (!string.IsNullOrEmpty(Format))
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(Format, integerFormat, System.Text.RegularExpressions.RegexOptions.Multiline))
                {
                    textualConventionProvider = new IntegerTextualConvention(Format);
                    return;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(Format, octetStringFormat, System.Text.RegularExpressions.RegexOptions.Multiline))
                {
                    textualConventionProvider = new StringTextualConvention(Format);
                    return;
                }
            }
            else if (NamedNumber != null && NamedNumber.Count > 0)
            {
                textualConventionProvider = new NamedNumberTextualConvention(this.NamedNumber);
            }
        }

        object ITextualConvention.Format(ISnmpData data)
        {
            return (textualConventionProvider ?? DefaultTextualConvention.Instance).Format(data);
        }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("writesyntax", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("WriteSyntax: {Item}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class WriteSyntax
    {
        [XmlElement("type", typeof(Type), Order=0)]
        [XmlElement("typedef", typeof(Typedef), Order=0)]
        public object Item { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("linkage", Namespace="", IsNullable=false)]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Linkage
    {
        public Linkage()
        {
            this.Items = new System.Collections.Generic.List<object>();
            this.Implied = linkageImplied.@false;
        }

        [XmlElement("augments", typeof(Augments), Order=0)]
        [XmlElement("expands", typeof(Expands), Order=0)]
        [XmlElement("index", typeof(Index), Order=0)]
        [XmlElement("reorders", typeof(Reorders), Order=0)]
        [XmlElement("sparse", typeof(Sparse), Order=0)]
        public System.Collections.Generic.List<object> Items { get; set; }

        [XmlAttribute("implied")]
		[System.ComponentModel.DefaultValueAttribute(linkageImplied.@false)]
        public linkageImplied Implied { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("augments", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Augments: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Augments
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("expands", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Expands: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Expands
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("index", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Index: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Index
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("reorders", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Index: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Reorders
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("sparse", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Sparse: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Sparse
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }
    
    [XmlType(AnonymousType=true)]
    [XmlRoot("smi", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("SMI: {Module}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class SystemManagementInformation : ISmiObjects
    {
        public SystemManagementInformation()
        {
            this.Compliances = new System.Collections.Generic.List<Compliance>();
            this.Groups = new System.Collections.Generic.List<Group>();
            this.Notifications = new System.Collections.Generic.List<Notification>();
            this.Nodes = new System.Collections.Generic.List<object>();
            this.Typedefs = new System.Collections.Generic.List<Typedef>();
            this.Imports = new System.Collections.Generic.List<Import>();
            this.Module = new Module();
        }

        /// <summary>
        /// Adds an item to Nodes
        /// </summary>
        public void Add(object o)
        {
            this.Nodes.Add(o);
        }

        [XmlElement("module", Order=0)]
        public Module Module { get; set; }

        [XmlArray("imports", Order=1)]
        [XmlArrayItem("import", typeof(Import), IsNullable=false)]
        public System.Collections.Generic.List<Import> Imports { get; set; }

        [XmlArray("typedefs", Order=2)]
        [XmlArrayItem("typedef", typeof(Typedef), IsNullable=false)]
        public System.Collections.Generic.List<Typedef> Typedefs { get; set; }

        [XmlArray("nodes", Order=3)]
        [XmlArrayItem("node", typeof(Node), IsNullable=false)]
        [XmlArrayItem("scalar", typeof(Scalar), IsNullable=false)]
        [XmlArrayItem("table", typeof(Table), IsNullable=false)]
        public System.Collections.Generic.List<object> Nodes { get; set; }

        [XmlArray("notifications", Order=4)]
        [XmlArrayItem("notification", typeof(Notification), IsNullable=false)]
        public System.Collections.Generic.List<Notification> Notifications { get; set; }

        [XmlArray("groups", Order=5)]
        [XmlArrayItem("group", typeof(Group), IsNullable=false)]
        public System.Collections.Generic.List<Group> Groups { get; set; }

        [XmlArray("compliances", Order=6)]
        [XmlArrayItem("compliance", typeof(Compliance), IsNullable=false)]
        public System.Collections.Generic.List<Compliance> Compliances { get; set; }

        public static SystemManagementInformation Load(string fileName)
        {
            try
            {
                Library.Logging.Logger.Log("[SystemManagementInformation] (Load) Loading SMI Module from file: {0}", fileName);
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(SystemManagementInformation));

                using (System.IO.TextReader reader = new System.IO.StreamReader(fileName))
                {
                    var smi = xmlSerializer.Deserialize(reader) as SystemManagementInformation;

                    Library.Logging.Logger.Log("[SystemManagementInformation] (Load) Load SMI Module {0}", smi.Module.Name);

                    Library.Logging.Logger.Log("[SystemManagementInformation] (Load) Correcting missing module names for defined types: {0}", smi.Module.Name);

                    smi.Nodes.ForEach(node =>
                    {
                        node.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());
                        node.As<ISmiObjects>().IfNotNull(smiObjects => smiObjects.SmiObjects.ForEach(obj => obj.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized())));
                    });

                    smi.Typedefs.ForEach(typedef =>
                    {
                        typedef.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());
                        typedef.As<ISmiObjects>().IfNotNull(smiObjects => smiObjects.SmiObjects.ForEach(obj => obj.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized())));
                    });

                    var syntax = smi.As<ISmiObjects>().SmiObjects.Select(o =>
                    {
                        if (o.Value is Scalar)
                        {
                            return ((Scalar)o.Value).Syntax;
                        }

                        if (o.Value is Column)
                        {
                            return ((Column)o.Value).Syntax;
                        }

                        return (Syntax)null;
                    }).Where(_ => _ != null && _.Item is Type && string.IsNullOrEmpty(((Type)_.Item).Module));
                    
                    var results = syntax.Join(smi.Imports, o => ((Type)o.Item).Name, i => i.Name, (o, i) => new { o, i });

                    results.ForEach(obj => 
                    {
                        ((Type)obj.o.Item).Module = obj.i.Module;
                    });
 
                    return smi;
                }
            }
            catch (System.InvalidOperationException ex)
            {
                Library.Logging.Logger.LogError(ex, "[SystemManagementInformation] (Load) Error Loading SMI Module fromn file: {0}", fileName);
            }
            catch (Exception ex)
            {
                Library.Logging.Logger.LogError(ex, "[SystemManagementInformation] (Load) Error Loading SMI Module fromn file: {0}", fileName);
                throw;
            }
            return null;
        }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                return Nodes.Select(node => (node is ISmiObjects) ? ((ISmiObjects)node).SmiObjects : Enumerable.Empty<SmiObject>()).SelectMany(item => item).Select(item => item);
            }
        }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("module", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Module: {Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Module
    {
        public Module()
        {
            this.Identity = new Identity();
            this.Revisions = new System.Collections.Generic.List<Revision>();
        }

        [XmlElement("organization", Order=0)]
        public string Organization { get; set; }

        [XmlElement("contact", Order=1)]
        public string Contact { get; set; }

        [XmlElement("description", Order=2)]
        public string Description { get; set; }

        [XmlElement("reference", Order=3)]
        public string Reference { get; set; }

        [XmlElement("revision", Order=4)]
        public System.Collections.Generic.List<Revision> Revisions { get; set; }

        [XmlElement("identity", Order=5)]
        public Identity Identity { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("language")]
        public moduleLanguage Language { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("revision", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Revision: {Date}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Revision
    {
        [XmlElement("description", Order=0)]
        public string Description { get; set; }

        [XmlAttribute("date")]
        public string Date { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("identity", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Identity: {Node}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Identity
    {
        [XmlAttribute("node")]
        public string Node { get; set; }
    }

    [XmlType(AnonymousType=true)]
    [XmlRoot("import", Namespace="", IsNullable=false)]
    [System.Diagnostics.DebuggerDisplay("Import: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Import
    {
        [XmlAttribute("module")]
        public string Module { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot("table", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Table: {Name} :: {Oid}")]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "1.0")]
    [Serializable]
    public class Table : ISmiObjects
    {
        public Table()
        {
            this.Row = new Row();
            this.Status = tableStatus.current;
        }

        [XmlElement("description", Order = 0)]
        public string Description { get; set; }

        [XmlElement("reference", Order = 1)]
        public string Reference { get; set; }

        [XmlElement("row", Order = 2)]
        public Row Row { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("oid")]
        public string Oid { get; set; }

        [XmlAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(tableStatus.current)]
        public tableStatus Status { get; set; }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };
                foreach (var o in this.Row.As<ISmiObjects>().SmiObjects)
                {
                    yield return o;
                }
                yield break;
            }
        }
    }
}

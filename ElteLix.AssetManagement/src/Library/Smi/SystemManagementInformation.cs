namespace ElteLix.AssetManagement.Library.Smi
{
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    [Serializable]
    [DebuggerDisplay("SMI: {Module}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("smi", Namespace = "", IsNullable = false)]
    public class SystemManagementInformation : ISmiObjects
    {
        public SystemManagementInformation()
        {
            this.Compliances = new List<Compliance>();
            this.Groups = new List<Group>();
            this.Notifications = new List<Notification>();
            this.Nodes = new List<System.Object>();
            this.Typedefs = new List<Typedef>();
            this.Imports = new List<Import>();
            this.Module = new Module();
        }
     
        public void Add(System.Object o)
        {
            this.Nodes.Add(o);
        }

        [System.Xml.Serialization.XmlElementAttribute("module", Order = 0)]
        public Module Module { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("imports", Order = 1)]
        [System.Xml.Serialization.XmlArrayItemAttribute("import", typeof(Import), IsNullable = false)]
        public List<Import> Imports { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("typedefs", Order = 2)]
        [System.Xml.Serialization.XmlArrayItemAttribute("typedef", typeof(Typedef), IsNullable = false)]
        public List<Typedef> Typedefs { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("nodes", Order = 3)]
        [System.Xml.Serialization.XmlArrayItemAttribute("node", typeof(Node), IsNullable = false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("scalar", typeof(Scalar), IsNullable = false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("table", typeof(Table), IsNullable = false)]
        public List<System.Object> Nodes { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("notifications", Order = 4)]
        [System.Xml.Serialization.XmlArrayItemAttribute("notification", typeof(Notification), IsNullable = false)]
        public List<Notification> Notifications { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("groups", Order = 5)]
        [System.Xml.Serialization.XmlArrayItemAttribute("group", typeof(Group), IsNullable = false)]
        public List<Group> Groups { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("compliances", Order = 6)]
        [System.Xml.Serialization.XmlArrayItemAttribute("compliance", typeof(Compliance), IsNullable = false)]
        public List<Compliance> Compliances { get; set; }

        public static SystemManagementInformation Load(string fileName)
        {
            try
            {
                Logger.Log("[SystemManagementInformation] (Load) Loading SMI Module from file: {0}", fileName);

                var serializer = new XmlSerializer(typeof(SystemManagementInformation));

                using (System.IO.TextReader reader = new System.IO.StreamReader(fileName))
                {
                    var module = (serializer.Deserialize(reader) as SystemManagementInformation);
                    
                    Logger.Log("[SystemManagementInformation] (Load) Load SMI Module {0}", module.Module.Name);
                    Logger.Log("[SystemManagementInformation] (Load) Correcting missing module names for defined types: {0}", module.Module.Name);

                    module.Nodes.ForEach(node =>
                    {
                        // Invoke OnXmlDeserialzed (callback)
                        node.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());

                        // Select out Node Object Tree and Invoke the same process on on any children
                        node.As<ISmiObjects>().IfNotNull(smiObjects =>
                            smiObjects.SmiObjects.ForEach(obj =>
                                obj.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized())));
                    });

                    module.Typedefs.ForEach(typedef =>
                    {
                        // Invoke OnXmlDeserialized (callback)
                        typedef.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized());

                        // Select out Typedef Object Tree and Invoke the same process on on any children
                        typedef.As<ISmiObjects>().IfNotNull(smiObjects =>
                            smiObjects.SmiObjects.ForEach(obj =>
                                obj.As<IXmlDeserializedCallback>().IfNotNull(xmlObj => xmlObj.OnXmlDeserialized())));
                    });

                    // Types may not have a Module attribute defined if they are defined in this module (available in content in context)
                    var untyped = (module as ISmiObjects).SmiObjects
                        // While we don't know the node type here, we are only interested in syntax definitions 
                        // (syntaxes belong to scalars and columns)
                        .Select(o => o.Value is Scalar ? (o.Value as Scalar).Syntax : o.Value is Column ? (o.Value as Column).Syntax : null)
                        .Where(syntax => syntax != null && syntax.Item is Type && String.IsNullOrEmpty(((Type)syntax.Item).Module))
                        .Join(module.Imports, o => ((Type)o.Item).Name, i => i.Name, (o, i) => new { o, i });

                    untyped.ForEach(obj =>
                    {
                        ((Type)obj.o.Item).Module = obj.i.Module;
                    });

                    return module;
                }

            }
            catch (InvalidOperationException ex)
            {
                Logger.LogError(ex, "[SystemManagementInformation] (Load) Error Loading SMI Module fromn file: {0}", fileName);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[SystemManagementInformation] (Load) Error Loading SMI Module fromn file: {0}", fileName);
                throw;
            }

            return null;
        }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                return Nodes.Select(node =>
                    node is ISmiObjects
                    ? (node as ISmiObjects).SmiObjects
                    : Enumerable.Empty<SmiObject>())
                 .SelectMany(item => item)
                 .Select(item => item);
            }
        }
    }
}

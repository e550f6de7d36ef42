namespace ElteLix.AssetManagement.Library.Smi {
    using System.Xml.Serialization;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using System.Collections.Generic;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Table: {Name} :: {Oid}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("table", Namespace="", IsNullable=false)]
    public class Table : ISmiObjects
    {
        public Table()
        {
            this.Row = new Row();
            Status = tableStatus.current;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order=0)]
        public string Description
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("reference", Order=1)]
        public string Reference
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("row", Order=2)]
        public Row Row
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(tableStatus.current)]
        public tableStatus Status
        {
            get;
            set;
        }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get {
                yield return new SmiObject(new Lextm.SharpSnmpLib.ObjectIdentifier(Oid)) { Value = this };

                foreach (SmiObject indexSmiObject in Row.As<ISmiObjects>().SmiObjects)
                {
                    yield return indexSmiObject;
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Group: {Name} :: {Oid}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("group", Namespace = "", IsNullable = false)]
    public class Group
    {
        /// <remarks/>
        public Group()
        {
            this.Members = new List<Member>();
            Status = groupStatus.current;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("members", Order = 0)]
        [System.Xml.Serialization.XmlArrayItemAttribute("member", IsNullable = false)]
        public List<Member> Members
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order = 1)]
        public string Description
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 2)]
        public string Reference
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(groupStatus.current)]
        public groupStatus Status
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Member: {Module} :: {Name}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("member", Namespace = "", IsNullable = false)]
    public class Member
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Notification: {Name} :: {Oid}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("notification", Namespace="", IsNullable=false)]
    public class Notification
    {
        /// <remarks/>
        public Notification()
        {
            this.Objects = new List<Object>();
            Status = notificationStatus.current;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("objects", Order=0)]
        [System.Xml.Serialization.XmlArrayItemAttribute("object", IsNullable=false)]
        public List<Object> Objects
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order=1)]
        public string Description
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("reference", Order=2)]
        public string Reference
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(notificationStatus.current)]
        public notificationStatus Status
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Object: {Module}::{Name}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("object", Namespace="", IsNullable=false)]
    public class Object
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Compliance: {Name} :: {Oid}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("compliance", Namespace="", IsNullable=false)]
    public class Compliance
    {
        /// <remarks/>
        public Compliance()
        {
            this.Refinements = new List<Refinement>();
            this.Requires = new List<object>();
            Status = complianceStatus.current;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order=0)]
        public string Description
        {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("requires", Order=1)]
        [System.Xml.Serialization.XmlArrayItemAttribute("mandatory", typeof(Mandatory), IsNullable=false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("option", typeof(Option), IsNullable=false)]
        public List<object> Requires
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("refinements", Order=2)]
        [System.Xml.Serialization.XmlArrayItemAttribute("refinement", IsNullable=false)]
        public List<Refinement> Refinements
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(complianceStatus.current)]
        public complianceStatus Status
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Mandatory: {Module}::{Name}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("mandatory", Namespace="", IsNullable=false)]
    public class Mandatory 
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Option: {Module}::{Name}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("option", Namespace="", IsNullable=false)]
    public class Option
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order=0)]
        public string Description
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerDisplayAttribute("Refinement: {Module}::{Name}")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("refinement", Namespace="", IsNullable=false)]
    public class Refinement
    {
        public Refinement()
        {
            this.Syntax = new Syntax();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("syntax", Order=0)]
        public Syntax Syntax
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("access", Order=1)]
        public string Access
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("description", Order=2)]
        public string Description
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("imports", Namespace="", IsNullable=false)]
    public class Imports
    {
        public Imports()
        {
            Items = new List<Import>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("import", Order=0)]
        public System.Collections.Generic.List<Import> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("typedefs", Namespace="", IsNullable=false)]
    public class Typedefs
    {
        public Typedefs()
        {
            Items = new List<Typedef>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("typedef", Order=0)]
        public System.Collections.Generic.List<Typedef> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("nodes", Namespace="", IsNullable=false)]
    public class Nodes
    {
        public Nodes()
        {
            Items = new List<object>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("node", typeof(Node), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("scalar", typeof(Scalar), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("table", typeof(Table), Order=0)]
        public System.Collections.Generic.List<object> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("notifications", Namespace="", IsNullable=false)]
    public class Notifications
    {
        public Notifications()
        {
            Items = new List<Notification>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("notification", Order=0)]
        public System.Collections.Generic.List<Notification> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("objects", Namespace="", IsNullable=false)]
    public class Objects
    {
        public Objects()
        {
            Items = new List<Object>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("object", Order=0)]
        public System.Collections.Generic.List<Object> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("groups", Namespace="", IsNullable=false)]
    public class Groups
    {
        public Groups()
        {
            Items = new List<Group>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("group", Order=0)]
        public System.Collections.Generic.List<Group> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("members", Namespace="", IsNullable=false)]
    public class Members
    {
        private System.Collections.Generic.List<Member> memberField;
        
        /// <remarks/>
        public Members()
        {
            this.memberField = new List<Member>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("member", Order=0)]
        public System.Collections.Generic.List<Member> Items
        {
            get
            {
                return this.memberField;
            }
            set
            {
                this.memberField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("compliances", Namespace="", IsNullable=false)]
    public class Compliances
    {
        public Compliances()
        {
            Items = new List<Compliance>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("compliance", Order=0)]
        public System.Collections.Generic.List<Compliance> Items
        {
            get;
            set;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("requires", Namespace="", IsNullable=false)]
    public class Requires
    {
        public Requires()
        {
            Items = new List<object>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("mandatory", typeof(Mandatory), Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("option", typeof(Option), Order=0)]
        public System.Collections.Generic.List<object> Items
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("refinements", Namespace="", IsNullable=false)]
    public class Refinements
    {
        public Refinements()
        {
            Items = new List<Refinement>();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("refinement", Order=0)]
        public List<Refinement> Items
        {
            get;
            set;
        }
    }
}

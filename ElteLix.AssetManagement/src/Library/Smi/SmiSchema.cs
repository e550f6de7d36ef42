namespace ElteLix.AssetManagement.Library.Smi {
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("notification", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Notification: {Name} :: {Oid}")]
    public class Notification {

        [System.Xml.Serialization.XmlArrayAttribute("objects", Order = 0)]
        [System.Xml.Serialization.XmlArrayItemAttribute("object", IsNullable = false)]
        public System.Collections.Generic.List<Object> Objects { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 1)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 2)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValue(notificationStatus.current)]
        public notificationStatus Status { get; set; }

        public Notification() {
            this.Objects = new System.Collections.Generic.List<Object>();
            this.Status = notificationStatus.current;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Diagnostics.DebuggerDisplay("Object: {Module}::{Name}")]
    [System.Xml.Serialization.XmlRootAttribute("object", Namespace = "", IsNullable = false)]
    public class Object {

        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("group", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Group: {Name} :: {Oid}")]
    public class Group {

        [System.Xml.Serialization.XmlArrayAttribute("members", Order = 0)]
        [System.Xml.Serialization.XmlArrayItemAttribute("member", IsNullable = false)]
        public System.Collections.Generic.List<Member> Members { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 1)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 2)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValue(groupStatus.current)]
        public groupStatus Status { get; set; }

        public Group() {
            this.Members = new System.Collections.Generic.List<Member>();
            this.Status = groupStatus.current;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("member", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Member: {Module} :: {Name}")]
    public class Member {

        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("compliance", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Compliance: {Name} :: {Oid}")]
    public class Compliance {

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 0)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("requires", Order = 1)]
        [System.Xml.Serialization.XmlArrayItemAttribute("mandatory", typeof(Mandatory), IsNullable = false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("option", typeof(Option), IsNullable = false)]
        public System.Collections.Generic.List<object> Requires { get; set; }

        [System.Xml.Serialization.XmlArrayAttribute("refinements", Order = 2)]
        [System.Xml.Serialization.XmlArrayItemAttribute("refinement", IsNullable = false)]
        public System.Collections.Generic.List<Refinement> Refinements { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValue(complianceStatus.current)]
        public complianceStatus Status { get; set; }

        public Compliance() {
            this.Requires = new System.Collections.Generic.List<object>();
            this.Refinements = new System.Collections.Generic.List<Refinement>();
            this.Status = complianceStatus.current;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("mandatory", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Mandatory: {Module}::{Name}")]
    public class Mandatory {

        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("option", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Option: {Module}::{Name}")]
    public class Option {

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 0)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("refinement", Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerDisplay("Refinement: {Module}::{Name}")]
    public class Refinement {

        [System.Xml.Serialization.XmlElementAttribute("syntax", Order = 0)]
        public Syntax Syntax { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("access", Order = 1)]
        public string Access { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 2)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        public Refinement() => this.Syntax = new Syntax();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("imports", Namespace = "", IsNullable = false)]
    public class Imports {

        [System.Xml.Serialization.XmlElementAttribute("import", Order = 0)]
        public System.Collections.Generic.List<Import> Items { get; set; }

        public Imports() => this.Items = new System.Collections.Generic.List<Import>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("typedefs", Namespace = "", IsNullable = false)]
    public class Typedefs {

        [System.Xml.Serialization.XmlElementAttribute("typedef", Order = 0)]
        public System.Collections.Generic.List<Typedef> Items { get; set; }

        public Typedefs() => this.Items = new System.Collections.Generic.List<Typedef>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("nodes", Namespace = "", IsNullable = false)]
    public class Nodes {

        [System.Xml.Serialization.XmlElementAttribute("node", typeof(Node), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("scalar", typeof(Scalar), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("table", typeof(Table), Order = 0)]
        public System.Collections.Generic.List<object> Items { get; set; }

        public Nodes() => this.Items = new System.Collections.Generic.List<object>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("notifications", Namespace = "", IsNullable = false)]
    public class Notifications {

        [System.Xml.Serialization.XmlElementAttribute("notification", Order = 0)]
        public System.Collections.Generic.List<Notification> Items { get; set; }

        public Notifications() => this.Items = new System.Collections.Generic.List<Notification>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("objects", Namespace = "", IsNullable = false)]
    public class Objects {

        [System.Xml.Serialization.XmlElementAttribute("object", Order = 0)]
        public System.Collections.Generic.List<Object> Items { get; set; }

        public Objects() => this.Items = new System.Collections.Generic.List<Object>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("groups", Namespace = "", IsNullable = false)]
    public class Groups {

        [System.Xml.Serialization.XmlElementAttribute("group", Order = 0)]
        public System.Collections.Generic.List<Group> Items { get; set; }

        public Groups() => this.Items = new System.Collections.Generic.List<Group>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("members", Namespace = "", IsNullable = false)]
    public class Members {

        private System.Collections.Generic.List<Member> memberField;

        [System.Xml.Serialization.XmlElementAttribute("member", Order = 0)]
        public System.Collections.Generic.List<Member> Items {
            get => this.memberField;
            set => this.memberField = value;
        }

        public Members() => this.memberField = new System.Collections.Generic.List<Member>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("compliances", Namespace = "", IsNullable = false)]
    public class Compliances {

        [System.Xml.Serialization.XmlElementAttribute("compliance", Order = 0)]
        public System.Collections.Generic.List<Compliance> Items { get; set; }

        public Compliances() => this.Items = new System.Collections.Generic.List<Compliance>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("requires", Namespace = "", IsNullable = false)]
    public class Requires {

        [System.Xml.Serialization.XmlElementAttribute("mandatory", typeof(Mandatory), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("option", typeof(Option), Order = 0)]
        public System.Collections.Generic.List<object> Items { get; set; }

        public Requires() => this.Items = new System.Collections.Generic.List<object>();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("refinements", Namespace = "", IsNullable = false)]
    public class Refinements {

        [System.Xml.Serialization.XmlElementAttribute("refinement", Order = 0)]
        public System.Collections.Generic.List<Refinement> Items { get; set; }

        public Refinements() => this.Items = new System.Collections.Generic.List<Refinement>();
    }

}

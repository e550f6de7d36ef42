using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Xml.Serialization;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Smi
{
    public interface ISmiObjects
    {
        IEnumerable<SmiObject> SmiObjects { get; }
    }

    public interface ITextualConvention
    {
        object Format(ISnmpData data);
    }

    public enum TextualConventionType { binary, number, hexadecimal, octal, ascii, utf8 }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum columnStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum complianceStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum groupStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum linkageImplied { @true, @false }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum moduleLanguage { SMIv1, SMIv2, SMIng }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum nodeStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum notificationStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum rowCreate { @true, @false }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum rowStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum scalarStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum tableStatus { current, deprecated, obsolete, mandatory, optional }

    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [XmlType(AnonymousType = true)]
    public enum typedefStatus { current, deprecated, obsolete, mandatory, optional, undefined }
}

using System.Xml.Serialization;

namespace ElteLix.IppCore
{
    /// <summary>
    /// 3.2.2 uri-security-supported (1setOf type2 keyword)
    /// The security mechanism (if any) required to access the printer, 
    /// one for every uri-security-supported value. 
    /// </summary>
    public enum UriSecuritySupportedKeyword
    {
        /// <summary>
        /// The serialized names are lowercase keywords; only the XmlEnum string reaches the
        /// printer.
        /// </summary>
        [XmlEnum("none")]
        None,
        [XmlEnum("ssl3")]
        Ssl3,
        [XmlEnum("tls")]
        Tls
    }
}

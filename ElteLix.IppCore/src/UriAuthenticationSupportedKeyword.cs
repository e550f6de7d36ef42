using System.Xml.Serialization;

namespace ElteLix.IppCore
{
    /// <summary>
    /// 3.2.1.1 uri-authentication-supported (1setOf type2 keyword)
    /// The authentication (if any) required to access the printer, 
    /// one for every uri-security-supported value.
    /// </summary>
    public enum UriAuthenticationSupportedKeyword
    {
        /// <summary>
        /// Values are meant to pair one-to-one with uri-security-supported entries, so list order
        /// matters when both are read.
        /// </summary>
        [XmlEnum("none")]
        None,
        [XmlEnum("requesting-user-name")]
        RequestingUserName,
        [XmlEnum("basic")]
        Basic,
        [XmlEnum("digest")]
        Digest,
        [XmlEnum("certificate")]
        Certificate,
        [XmlEnum("negotiate")]
        Negotiate,
        [XmlEnum("oauth")]
        Oauth
}
}

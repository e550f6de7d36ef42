using System.ComponentModel;

namespace ElteLix.IppCore
{
    /*Version:
     * Two-octets containing IPP protocol version-number of the request. The most significant (first) octet contains a major version number; 
     * the least significant (second) octet contains the minor version number.*/
    enum IppVersionSupprtedKeyword
    {
        [Description("1.0")]
        V10,
        [Description("1.1")]
        V11,
        [Description("2.0")]
        V20,
        [Description("2.1")]
        V21,
        [Description("2.2")]
        V22,
    }
}

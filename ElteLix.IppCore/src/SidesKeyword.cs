using System.Xml.Serialization;

namespace ElteLix.IppCore
{
    /// <summary>
    /// 5.2.16.1   sides (type3 keyword)
    /// A keyword that identifies how the document(s) in a Job will be imposed onto media. It implicitly
    /// identifies how consecutive pages are placed onto multiple sides of a medium. The following
    /// keywords are sent from the Client to the Printer to specify how the client has imposed the
    /// document(s) onto media: 
    /// 
    /// 5.2.16.1.1   one-sided
    /// One sided imposition. This keyword implies the document(s) will be imposed one Page per side.
    /// For example, N logical pages are to be printed on N sides of the media.
    /// 
    /// 5.2.16.1.2   two-sided-long-edge
    /// Two sided imposition. This keyword implies the document(s) will be imposed two Pages per side.
    /// N logical pages are be covered by PARSE (N/2) sides of physical pages along the left and right
    /// edges of the medium.
    /// 
    /// 5.2.16.1.3   two-sided-short-edge
    /// Two sided imposition. This keyword implies the document(s) will be imposed two Pages per side.
    /// N logical pages are be covered by PARSE (N/2) sides of physical pages along the top and
    /// bottom edges of the medium.
    /// </summary>
    public enum SidesKeyword
    {
        /// <summary>
        /// The XmlEnum text is the keyword sent on the wire, so renaming a member is safe but
        /// changing this string changes what the printer receives.
        /// </summary>
        [XmlEnum("one-sided")]
        OneSided,
        /// <summary>
        /// Long-edge and short-edge differ only in the binding edge; both place two pages on each
        /// sheet.
        /// </summary>
        [XmlEnum("two-sided-long-edge")]
        TwoSidedLongEdge,
        /// <summary>
        /// Adding members is fine, but reordering shifts the underlying integer values of those
        /// after it.
        /// </summary>
        [XmlEnum("two-sided-short-edge")]
        TwoSidedShortEdge
    }
}

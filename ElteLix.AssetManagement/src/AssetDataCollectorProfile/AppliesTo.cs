using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.AssetManagement.Interfaces;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    /// <summary>
    /// An AppliesTo element on its own: the filters an element applies to.
    /// </summary>
    public class AppliesTo : IXmlDocumentation
    {
        [XmlElement("Filter")]
        public Filter[] Filter { get; set; }

        public XElement XmlDocumentation
        {
            get { return Filter.XmlDocumentation(); }
        }
    }
}

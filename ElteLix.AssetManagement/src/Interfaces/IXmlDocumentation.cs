/*
 * Implemented by objects that can describe themselves as one XML element.
 */
using System.Xml.Linq;

namespace ElteLix.AssetManagement.Interfaces
{
    public interface IXmlDocumentation
    {
        XElement    XmlDocumentation { get; }
    }
}

/*
 * Shared contract for named configurations that render as text and XML and compare against another
 * instance.
 */
using System.Xml.Linq;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface ICommonConfigurationProperties
    {
        string Name { get; }

        string ToString();
        XElement ToXml();
        bool Equals(ICommonConfigurationProperties other);
    }
}

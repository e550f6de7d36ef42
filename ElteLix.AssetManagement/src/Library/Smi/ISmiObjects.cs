using System.Collections.Generic;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Smi;

namespace ElteLix.AssetManagement.Library.Smi
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public interface ISmiObjects
    {
        IEnumerable<SmiObject> SmiObjects
        {
            get;
        }
    }

    public static class ObjectIdentifierExtensions
    {
        /// <summary>
        /// Returns a TextualConvention instance that knows how to format the Wire line value associated with this Oid.
        /// </summary>
        public static ITextualConvention TextualConvention(this Lextm.SharpSnmpLib.ObjectIdentifier objectIdentifier)
        {
            // Falls back to the default convention when the directory has no entry for the OID or
            // the entry does not implement ITextualConvention.
            return SmiDirectory.Instance.Find(objectIdentifier).As<ITextualConvention>() ?? DefaultTextualConvention.Instance;
        }
    }
}

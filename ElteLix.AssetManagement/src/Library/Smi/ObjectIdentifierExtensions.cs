using System;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Smi
{
    /// <summary>
    /// Object identifer related extension methods
    /// </summary>
    public static class ObjectIdentifierExtensions
    {
        /// <summary>
        /// Loads property with OID provider from SMI directory
        /// </summary>
        /// <param name="objectIdentifier"></param>
        /// <returns>ITextualConvention which returns DefaultTextualConvention if not found.</returns>
        public static ITextualConvention TextualConvention(this ObjectIdentifier objectIdentifier)
        {
            // Falls back to DefaultTextualConvention when the directory has no match or the match
            // is not a textual convention, so the result is never null.
            return (SmiDirectory.Instance.Find(objectIdentifier)).As< ITextualConvention>() ?? DefaultTextualConvention.Instance;
        }
    }
}

/*
 * Data contracts carrying a page-count source setting: one global PageCountSource value plus three
 * string lists, each tied by its name to one source. The settings object owns one overrides
 * object, and both constructors fill every member, so an instance built in code has no null
 * members.
 */
using System;
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class PageCountSourceDriverOverrides
    {
        public PageCountSourceDriverOverrides()
        {
            // Each call builds a separate empty list, so the three never share an instance and
            // none starts null.
            DriversUsingHeuristics = Enumerable.Empty<string>().ToList();
            DriversUsingPageCounter = Enumerable.Empty<string>().ToList();
            DriversUsingWindows = Enumerable.Empty<string>().ToList();
        }

        /// <summary>
        /// IsRequired makes DataContractSerializer reject input that lacks this element.
        /// Deserialization skips the constructor, so the empty-list default holds only for
        /// instances built in code.
        /// </summary>
        [DataMember(IsRequired = true)]
        public List<string> DriversUsingHeuristics { get; set; }

        [DataMember(IsRequired = true)]
        public List<string> DriversUsingPageCounter { get; set; }

        [DataMember(IsRequired = true)]
        public List<string> DriversUsingWindows { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class PageCountSourceSettings
    {
        public PageCountSourceSettings()
        {
            // UseHeuristics is the global default. The driver lists start empty.
            PageCountSourceGlobal = PageCountSource.UseHeuristics;
            PageCountSourceDriverOverrides = new PageCountSourceDriverOverrides();
        }

        /// <summary>
        /// This member is required on the wire too, so a deserialized instance takes its value from
        /// the payload rather than from the constructor default.
        /// </summary>
        [DataMember(IsRequired = true)]
        public PageCountSource PageCountSourceGlobal { get; set; }

        [DataMember(IsRequired = true)]
        public PageCountSourceDriverOverrides PageCountSourceDriverOverrides { get; set; }
    }
}

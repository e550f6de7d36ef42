/*
 * Holds optional print tallies as nullable integers so an unknown count stays distinct from zero;
 * a null count is still written, as a nil element, because EmitDefaultValue keeps its default of
 * true.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Counts
    {
        Nullable<int> copies;
        Nullable<int> totalPages;
        Nullable<int> totalPagesBW;
        Nullable<int> totalPagesColor;
        Nullable<int> sheets;

        /// <summary>
        /// Explicit Order values fix the element sequence as Copies, Pages, PagesBW, PagesColor,
        /// Sheets instead of the serializer's alphabetical default; elements are named after the
        /// properties, so the totalPages field appears as Pages.
        /// </summary>
        [DataMember(Order = 0)]
        public Nullable<int> Copies { get { return copies; } set { copies = value; } }
        [DataMember(Order = 1)]
        public Nullable<int> Pages { get { return totalPages; } set { totalPages = value; } }
        [DataMember(Order = 2)]
        public Nullable<int> PagesBW { get { return totalPagesBW; } set { totalPagesBW = value; } }
        [DataMember(Order = 3)]
        public Nullable<int> PagesColor { get { return totalPagesColor; } set { totalPagesColor = value; } }
        [DataMember(Order = 4)]
        public Nullable<int> Sheets { get { return sheets; } set { sheets = value; } }
   }
}

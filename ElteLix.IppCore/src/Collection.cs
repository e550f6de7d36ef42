/*
 * An IPP collection value: an ordered list of member attributes, each carrying its own name and
 * value chain.
 */
using System.Collections.Generic;

namespace ElteLix.IppCore
{
    public class Collection : List<IppAttribute>
    {
        /// <summary>
        /// Returns the members' dumps one line per array element between braces, splitting each
        /// multi-line member dump on CRLF.
        /// </summary>
        internal string[] Dump()
        {
            var dump = new List<string>();
            dump.Add("{");
            foreach (var attr in this)
            {
                dump.AddRange(attr.Dump().Split(new[] { "\r\n" }, System.StringSplitOptions.None));
            }
            dump.Add("}");
            return dump.ToArray();
        }

        public override string ToString()
        {
            return $"Collection, count = {Count}";
        }
    }
}

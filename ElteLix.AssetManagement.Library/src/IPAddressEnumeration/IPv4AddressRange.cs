/*
 * Represents an inclusive span of IPv4 addresses as two unsigned 32-bit bounds and provides
 * overlap tests, merging and range subtraction. Bounds can come from integers, IPAddress values,
 * two strings or one 'a-b' string, and only the single-string form reorders them. Consolidate
 * sorts ranges and folds overlapping ones together through Merge; its exclusion overload then cuts
 * the consolidated exclusions out of the consolidated ranges. Enumeration and ToString delegate to
 * IPv4AddressEnumerator, and comparison orders by start, then end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.IPAddressEnumeration
{
    public class IPv4AddressRange : IEnumerable<IPAddress>, IComparable<IPv4AddressRange>, IEquatable<IPv4AddressRange>
    {
        private UInt32 _startHostAddress;
        private UInt32 _endHostAddress;

        public IPv4AddressRange(UInt32 startHostAddress, UInt32 endHostAddress)
        {
            _startHostAddress = startHostAddress;
            _endHostAddress = endHostAddress;
        }

        public IPv4AddressRange(IPAddress startHostAddress, IPAddress endHostAddress)
        {
            _startHostAddress = IPv4Utils.IPAddressToUInt32(startHostAddress);
            _endHostAddress = IPv4Utils.IPAddressToUInt32(endHostAddress);
        }

        public IPv4AddressRange(string startHostAddress, string endHostAddress)
        {
            _startHostAddress = IPv4Utils.IPAddressToUInt32(IPv4Utils.ParseIpAddress(startHostAddress));
            _endHostAddress = IPv4Utils.IPAddressToUInt32(IPv4Utils.ParseIpAddress(endHostAddress));
        }

        public IPv4AddressRange(string range)
        {
            string[] r = range.Split('-');
            if (r.Length > 2)
                throw new ArgumentException("IP Address range specification invalid");

            if (r.Length > 0)
            {
                _startHostAddress = IPv4Utils.IPAddressToUInt32(IPv4Utils.ParseIpAddress(r[0]));
                _endHostAddress = IPv4Utils.IPAddressToUInt32(IPv4Utils.ParseIpAddress(r[r.Length - 1]));
            }
            if (_startHostAddress > _endHostAddress)
            {
                UInt32 swap = _endHostAddress;
                _endHostAddress = _startHostAddress;
                _startHostAddress = swap;
            }
        }

        public IPAddress StartHostAddress
        {
            get { return IPv4Utils.UInt32ToIPAddress(_startHostAddress); }
        }

        public IPAddress EndHostAddress
        {
            get { return IPv4Utils.UInt32ToIPAddress(_endHostAddress); }
        }

        public uint Count
        {
            get
            {
                return _endHostAddress - _startHostAddress + 1;
            }
        }
        /// <summary>
        /// Ranges overlap unless one ends before the other starts; sharing one address counts (1-5
        /// and 5-9), but merely touching does not (1-5 and 6-9).
        /// </summary>
        public bool IntersectWith(IPv4AddressRange other)
        {
            return !(other._endHostAddress < _startHostAddress || 
                     other._startHostAddress > _endHostAddress);
        }

        /// <summary>
        /// Null or non-IPv4 addresses are reported as outside the range rather than throwing.
        /// </summary>
        public bool IntersectWith(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            UInt32 ipuint = IPv4Utils.IPAddressToUInt32(ip);
            return !(ipuint < _startHostAddress ||
                     ipuint > _endHostAddress);
        }

        public override string ToString()
        {
            // Reuses the enumerator's formatting, which is a single address or 'start-end'; the
            // using block disposes the enumerator afterwards.
            using (IPv4AddressEnumerator enumerator = new IPv4AddressEnumerator(_startHostAddress, _endHostAddress))
            {
                return enumerator.ToString();
            }
        }

        /// <summary>
        /// Merges 2 IPv4AddressRange into 1 (only if the 2 ranges overlap)
        /// </summary>
        /// <param name="c1">An IPv4AddressRange</param>
        /// <param name="c2">An IPv4AddressRange</param>
        /// <returns>An IPv4AddressRange or NULL</returns>
        public static IPv4AddressRange Merge(IPv4AddressRange c1, IPv4AddressRange c2)
        {
            if (c1 == null || c2 == null)
                return null;

            // The hull is computed first but is returned only when the ranges overlap, so adjacent
            // ranges such as 1-5 and 6-9 give null.
            UInt32 start = Math.Min(c1._startHostAddress, c2._startHostAddress);
            UInt32 end = Math.Max(c1._endHostAddress, c2._endHostAddress);
            if (!c1.IntersectWith(c2))
                return null;

            return new IPv4AddressRange(start, end);
        }

        public static List<IPv4AddressRange> Consolidate(IEnumerable<IPv4AddressRange> ranges)
        {
            List<IPv4AddressRange> result = new List<IPv4AddressRange>();
            IPv4AddressRange merged = null;

            // Because ranges are sorted by start, then end, each one can only overlap the running
            // merged range, never one already flushed; for example, 1-5, 3-8, 10-12 becomes 1-8,
            // 10-12. On the first pass merged is null, so Merge returns null and nothing is
            // flushed. Empty input yields an empty list.
            foreach (var range in ranges.OrderBy(r => r))
            {
                var mergedWithRange = Merge(merged, range);

                if (mergedWithRange == null && merged != null)
                    result.Add(merged);

                merged = mergedWithRange ?? range;
            }

            if (merged != null)
                result.Add(merged);

            return result;
        }

        /// <summary>
        /// Subtracts exclusions with two indexes over sorted, non-overlapping lists, so each index
        /// only moves forward. Example: range 1-10 with exclusion 4-6 emits 1-3, replaces the range
        /// with 7-10 and moves to the next exclusion; with no exclusions left, 7-10 is emitted.
        /// </summary>
        public static List<IPv4AddressRange> Consolidate(IEnumerable<IPv4AddressRange> ranges, IEnumerable<IPv4AddressRange> exclusions)
        {
            var consolidatedRanges = Consolidate(ranges);
            var consolidatedExclusions = Consolidate(exclusions);
            var merged = new List<IPv4AddressRange>();

            int i = 0, j = 0;
            while (i < consolidatedRanges.Count)
            {
                if (j == consolidatedExclusions.Count || consolidatedRanges[i]._endHostAddress < consolidatedExclusions[j]._startHostAddress)
                {
                    merged.Add(consolidatedRanges[i++]);
                }
                else if (consolidatedRanges[i]._startHostAddress > consolidatedExclusions[j]._endHostAddress)
                {
                    j++;
                }
                else
                {
                    if (consolidatedRanges[i]._startHostAddress < consolidatedExclusions[j]._startHostAddress)
                        merged.Add(new IPv4AddressRange(consolidatedRanges[i]._startHostAddress, consolidatedExclusions[j]._startHostAddress - 1));
                    if (consolidatedRanges[i]._endHostAddress > consolidatedExclusions[j]._endHostAddress)
                    {
                        // The remainder replaces the entry only in this local list, and the +1
                        // cannot overflow because the range end lies above the exclusion end.
                        consolidatedRanges[i] = new IPv4AddressRange(consolidatedExclusions[j]._endHostAddress + 1, consolidatedRanges[i]._endHostAddress);
                        j++;
                    }
                    else
                    {
                        // The exclusion covers the rest of the range, so the range is dropped, and
                        // the same exclusion may still cut the next range.
                        i++;
                    }
                }
            }
            return merged;
        }

        /// <summary>
        /// Each call returns a fresh enumerator, so separate loops over one range don't share a
        /// position.
        /// </summary>
        public IEnumerator<IPAddress> GetEnumerator()
        {
            return new IPv4AddressEnumerator(_startHostAddress, _endHostAddress);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new IPv4AddressEnumerator(_startHostAddress, _endHostAddress);
        }

        /// <summary>
        /// Consolidate relies on this start-then-end ordering through OrderBy.
        /// </summary>
        public int CompareTo(IPv4AddressRange other)
        {
            int startCompare = _startHostAddress.CompareTo(other._startHostAddress);
            return (startCompare == 0) ? _endHostAddress.CompareTo(other._endHostAddress) : startCompare;
        }

        public bool Equals(IPv4AddressRange other)
        {
            if (other == null)
                return false;

            return _startHostAddress == other._startHostAddress && _endHostAddress == other._endHostAddress;
        }
    }
}

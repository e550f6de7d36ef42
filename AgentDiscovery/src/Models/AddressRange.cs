/*
 * An address range stored as inclusive unsigned 32-bit IPv4 bounds, with a display string, an
 * exclusion flag and a Verified result. It is built from two addresses or parsed from a single
 * address, "a-b" or CIDR text. IPv6 addresses skip the numeric bounds and become verified ad hoc
 * entries. Ranges sort by Start and then End, and IntersectWith tests for inclusive overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;


using ElteLix.AssetManagement.Library.IPAddressEnumeration;
using ElteLix.AssetManagement.Library.Networking;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models
{
    public class AddressRange : NotifyPropertyChangedBase, IComparable<AddressRange>
    {
        public uint Start { get; private set; }

        public uint End { get; private set; }

        public bool Verified { get; private set; }

        public bool ForExclusion { get; private set; }

        public bool AdhocEntry { get; }

        private string range;
        public string Range
        {
            // Exclusion ranges display wrapped in parentheses, the same form the string
            // constructor strips when parsing.
            get { return ForExclusion ? "(" + range + ")" : range; }
        }

        private bool isEditing;
        public bool IsEditting
        {
            get
            {
                return isEditing;
            }
            set
            {
                if (isEditing != value)
                {
                    isEditing = value;
                    FirePropertyChanged(nameof(IsEditting));
                }
            }
        }

        public AddressRange(IPAddress startHostAddress, IPAddress endHostAddress)
        {
            // IPv6 leaves Start and End at zero. The scope id is cleared so the stored text has no
            // zone suffix.
            if (startHostAddress?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                startHostAddress.ScopeId = 0;
                range = startHostAddress.ToString();
                AdhocEntry = true;
                Verified = true;
            }
            else
            {
                Start = IPv4Utils.IPAddressToUInt32(startHostAddress);
                End = IPv4Utils.IPAddressToUInt32(endHostAddress);

                if (Start == End)
                {
                    range = startHostAddress?.ToString();
                }
                else if (Start > End)
                {
                    var midVal = End;
                    End = Start;
                    Start = midVal;
                    range = endHostAddress + "-" + startHostAddress;
                }
                else
                {
                    range = startHostAddress + "-" + endHostAddress;
                }

                VerifyRange();
            }
        }

        /// <summary>
        /// Affords a range of 192.168.0.0/24 and 192.168.0.0-192.168.0.255
        /// </summary>
        public AddressRange(string range, bool isAdhocEntry = false)
        {
            // The raw text is kept even for ad hoc entries, which skip all parsing and stay
            // unverified.
            this.range = range;

            if (isAdhocEntry)
            {
                AdhocEntry = true;
                return;
            }

            try
            {
                if (range.StartsWith("(") && range.EndsWith(")"))
                {
                    this.range = range = range.Substring(1, range.Length - 2);
                    ForExclusion = true;
                }

                IPAddress ipAddress;
                if (IPAddress.TryParse(range, out ipAddress))
                {
                    if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        Start = End = IPv4Utils.IPAddressToUInt32(ipAddress);
                    }
                    else if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !ipAddress.Equals(IPAddress.IPv6Any) && !ipAddress.Equals(IPAddress.IPv6None))
                    {
                        AdhocEntry = true;
                        Verified = true;
                        return;
                    }
                }
                else if (range.Count(c => c == '-') == 1)
                {
                    // 192.168.0.1-192.168.0.255
                    var startEnd = range.Split('-');
                    // Both ends must be IPv4 literals. Otherwise the bounds stay zero and
                    // VerifyRange rejects the range.
                    if (Uri.CheckHostName(startEnd.First()) == UriHostNameType.IPv4 &&
                        Uri.CheckHostName(startEnd.Last()) == UriHostNameType.IPv4)
                    {
                        var ipRange = new IPv4AddressRange(range);
                        Start = IPv4Utils.IPAddressToUInt32(ipRange.StartHostAddress);
                        End = IPv4Utils.IPAddressToUInt32(ipRange.EndHostAddress);
                    }
                }
                else if (range.Count(c => c == '/') == 1)
                {
                    var cidr = new IPv4CidrCollection(range);
                    Start = IPv4Utils.IPAddressToUInt32(cidr.NetworkAddress);
                    End = IPv4Utils.IPAddressToUInt32(cidr.BroadcastAddress);

                    if (cidr.SubnetPrefix < 31)
                    {
                        Start++;
                        End--;
                    }
                }

                VerifyRange();
            }
            catch
            {
            }
        }

        public bool IntersectWith(AddressRange other)
        {
            // The bounds are inclusive, so 10-20 and 20-30 intersect.
            return End >= other.Start && Start <= other.End;
        }

        public override string ToString()
        {
            return Range;
        }

        /// <summary>
        /// IPAddress.Parse throws on malformed input. An empty inputTo yields a single-address
        /// range, and mixed address families throw. ForExclusion is set after construction, so
        /// Range then shows parentheses.
        /// </summary>
        public static AddressRange CreateFrom(string inputFrom, string inputTo, bool forExclusion)
        {
            var from = IPAddress.Parse(inputFrom);
            var to = string.IsNullOrEmpty(inputTo) ? from : IPAddress.Parse(inputTo);
            if (from.AddressFamily != to.AddressFamily)
            {
                throw new InvalidCastException("Bad Range");
            }

            return new AddressRange(from, to) { ForExclusion = forExclusion };
        }

        public static IEnumerable<AddressRange> GetIpRangesFromLocalAdaptors()
        {
            // The ranges are sorted through CompareTo.
            var result = from ipv4AddressRange in NetworkHelper.GetIPRangesFromLocalAdaptors()
                         select new AddressRange(ipv4AddressRange.StartHostAddress, ipv4AddressRange.EndHostAddress) into range
                         orderby range
                         select range;

            return result;
        }

        private void VerifyRange()
        {
            Verified = Start <= End && Start != 0 && End != uint.MaxValue;
        }

        #region IComparable<AddressRange> Members

        public int CompareTo(AddressRange other)
        {
            // IPv6 entries all have zero bounds, so they compare equal to each other.
            if (Start == other.Start)
            {
                return End.CompareTo(other.End);
            }

            return Start.CompareTo(other.Start);
        }

        #endregion
    }
}

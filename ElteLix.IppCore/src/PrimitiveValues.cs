/*
 * Value types for the IPP rangeOfInteger and resolution encodings.
 */
using System.ComponentModel;

namespace ElteLix.IppCore
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RangeOfIntegers
    {
        public RangeOfIntegers(int lower, int upper)
        {
            LowerBound = lower;
            UpperBound = upper;
        }

        public int LowerBound { get; }

        public int UpperBound { get; }

        public override string ToString()
        {
            return string.Format($"[{LowerBound}, {UpperBound}]");
        }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Resolution
    {
        /// <summary>
        /// The unit is kept as a raw byte, so unit codes outside the enum survive encoding and
        /// decoding unchanged.
        /// </summary>
        public const byte DPI = 3;

        public Resolution(uint xFeed, uint feed, byte unit)
        {
            CrossFeedResolution = xFeed;
            FeedResolution = feed;
            Unit = unit;
        }

        /// <summary>
        /// Stores the enum's underlying byte.
        /// </summary>
        public Resolution(uint xFeed, uint feed, ResolutionUnit unit)
            : this(xFeed, feed, (byte)unit)
        {
        }

        public uint CrossFeedResolution { get; }
        public uint FeedResolution { get; }
        public byte Unit { get; }
        public override string ToString()
        {
            return $"{CrossFeedResolution} * {FeedResolution} unit:{Unit}";
        }
    }
}

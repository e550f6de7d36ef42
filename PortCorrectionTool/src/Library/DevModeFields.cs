/*
 * Each member after None is one distinct bit, from 0x1 up to 0x20000000, so several fields combine
 * by bitwise OR into one value and are tested by masking.
 */
using System;

namespace ElteLix.Library
{
    [Flags]
    public enum DevModeFields
    {
        /// <summary>
        /// None is zero, so it sets no bit.
        /// </summary>
        None = 0x00000000,
        Orientation = 0x00000001,
        PaperSize = 0x00000002,
        PaperLength = 0x00000004,
        PaperWidth = 0x00000008,
        Scale = 0x00000010,
        Position = 0x00000020,
        NUp = 0x00000040,
        DisplayOrientation = 0x00000080,
        /// <summary>
        /// Example: Orientation | Copies gives 0x101, and 0x101 &amp; Copies is 0x100, which is
        /// non-zero, so Copies is present.
        /// </summary>
        Copies = 0x00000100,
        DefaultSource = 0x00000200,
        PrintQuality = 0x00000400,
        Color = 0x00000800,
        Duplex = 0x00001000,
        YResolution = 0x00002000,
        TrueTypeOption = 0x00004000,
        Collate = 0x00008000,
        FormName = 0x00010000,
        LogicalPixels = 0x00020000,
        BitsPerPixel = 0x00040000,
        WidthInPixels = 0x00080000,
        HeightInPixels = 0x00100000,
        DisplayFlags = 0x00200000,
        DisplayFrequency = 0x00400000,
        IcmMethod = 0x00800000,
        IcmIntent = 0x01000000,
        MediaType = 0x02000000,
        DitherType = 0x04000000,
        PanningWidth = 0x08000000,
        PanningHeight = 0x10000000,
        DisplayFixedOutput = 0x20000000
    }
}

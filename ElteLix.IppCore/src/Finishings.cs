/*
 * Two enums whose member values are the integers carried on the IPP wire, so a received number
 * converts to its member, and back, by a plain cast.
 */
namespace ElteLix.IppCore
{
    /// <summary>
    /// Values of the IPP "finishings" enum, numbered as on the wire (IANA IPP registry).
    /// </summary>
    public enum Finishings
    {
        /// <summary>
        /// Members start at 3, so default(Finishings), which is 0, matches no named member and
        /// Enum.IsDefined returns false for it.
        /// </summary>
        None = 3,
        Staple = 4,
        Punch = 5,
        Cover = 6,
        Bind = 7,
        SaddleStitch = 8,
        EdgeStitch = 9,
        Fold = 10,
        /// <summary>
        /// The jump from 10 to 13 means casting 11 or 12 yields a value with no name, which
        /// ToString prints as the bare number.
        /// </summary>
        BookletMaker = 13,
        StapleTopLeft = 20,
        StapleBottomLeft = 21,
        StapleTopRight = 22,
        StapleBottomRight = 23,
        EdgeStitchLeft = 24,
        EdgeStitchTop = 25,
        EdgeStitchRight = 26,
        EdgeStitchBottom = 27,
        StapleDualLeft = 28,
        StapleDualTop = 29,
        StapleDualRight = 30,
        StapleDualBottom = 31,
        BindLeft = 50,
        BindTop = 51,
        BindRight = 52,
        BindBottom = 53,
        PunchTopLeft = 70,
        PunchBottomLeft = 71,
        PunchTopRight = 72,
        PunchBottomRight = 73,
        PunchDualLeft = 74,
        PunchDualTop = 75,
        PunchDualRight = 76,
        PunchDualBottom = 77,
        PunchTripleLeft = 78,
        PunchTripleTop = 79,
        PunchTripleRight = 80,
        PunchTripleBottom = 81,
        FoldAccordion = 90,
        FoldDoubleGate = 91,
        FoldGate = 92,
        FoldHalf = 93,
        FoldHalfZ = 94,
        FoldLeftGate = 95,
        FoldLetter = 96,
        FoldParallel = 97,
        FoldPoster = 98,
        FoldRightGate = 99,
        FoldZ = 100,
        FoldEngineeringZ = 101
    }

    /// <summary>
    /// Units byte of an IPP resolution value.
    /// </summary>
    public enum ResolutionUnit : byte
    {
        /// <summary>
        /// Each member fits the single units byte; 0, the default, is again not named.
        /// </summary>
        DotsPerInch = 3,
        DotsPerCentimeter = 4
    }
}

/*
 * Holds two flag sets of allocation modes: zero means fixed, and the movable and zero-fill bits
 * combine.
 */
using System;

namespace ElteLix.Library
{
    [Flags]
    public enum GlobalAllocMode : int
    {
        Handle = 0x0042,
        Fixed = 0x0000,
        Movable = 0x0002,
        ZeroInit = 0x0040,
        /// <summary>
        /// Pointer is ZeroInit alone, 0x40; Handle adds Movable, giving 0x42.
        /// </summary>
        Pointer = ZeroInit
    }

    [Flags]
    public enum LocalAllocFlags : int
    {
        LMEM_FIXED = 0x0000,
        LMEM_MOVEABLE = 0x0002,
        LMEM_ZEROINIT = 0x0040,
        LPTR = LMEM_ZEROINIT,
        LHND = LMEM_MOVEABLE | LMEM_ZEROINIT
    }
}

/*
 * Explicit-offset managed layouts of the native event-trace header and of a data descriptor, fixed
 * at 48 and 16 bytes so they can be passed to native code as is. Several header fields share
 * offsets and act as unions, so writing one member changes whatever else overlaps those bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace ElteLix.Library.NTrace
{
    public enum EventClassType : byte
    {
        Information        = 0x00,
        Start              = 0x01,
        End                = 0x02,
        DataCollectionStart = 0x03,
        DataCollectionEnd   = 0x04,
        Extension          = 0x05,
        Reply              = 0x06,
        Dequeue            = 0x07,
        Checkpoint         = 0x08,
    };
    public enum TraceEnableState
    {
        Enabled = 4,
        Disabled = 5,
    };
    /// <summary>
    /// Core definition of the [EventTraceHeader Class]
    /// This class defines the layout of the EVENT_TRACE_HEADER.
    /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/perfmon/base/event_trace_header.asp
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1, Size = 48)]
    internal struct EventTraceHeader
    {
        [System.Runtime.InteropServices.FieldOffset(0)]
        public System.UInt16 Size;
        /// <summary>
        /// FieldTypeFlags spans bytes 2 and 3, the same bytes as HeaderType and MarkerFlags.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(2)]
        UInt16 FieldTypeFlags;
        [System.Runtime.InteropServices.FieldOffset(2)]
        Byte HeaderType;
        [System.Runtime.InteropServices.FieldOffset(3)]
        Byte MarkerFlags;
        /// <summary>
        /// Version covers offsets 4 to 7, the same bytes as ClassType, ClassLevel and ClassVersion,
        /// so setting it overwrites all three.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(4)]
        public System.UInt32 Version;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public EventClassType ClassType;
        [System.Runtime.InteropServices.FieldOffset(5)]
        public EtwTraceLevel ClassLevel;
        [System.Runtime.InteropServices.FieldOffset(6)]
        public System.UInt16 ClassVersion;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public System.UInt32 ThreadId;
        [System.Runtime.InteropServices.FieldOffset(12)]
        public System.UInt32 ProcessId;
        [System.Runtime.InteropServices.FieldOffset(16)]
        public System.Int64 TimeStamp;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public System.Guid Guid;
        /// <summary>
        /// Shares offset 24 with the first 8 bytes of Guid, so the slot holds either a GUID or a
        /// 64-bit pointer.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(24)]
        UInt64 GuidPtr; //unionedOver: Guid Guid
        /// <summary>
        /// Bytes 40 to 47 hold either ClientContext and Flags, or KernelTime and UserTime, or one
        /// 64-bit ProcessorTime.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(40)]
        public System.UInt32 ClientContext;
        [System.Runtime.InteropServices.FieldOffset(44)]
        public TraceHeaderFlags Flags;
        [System.Runtime.InteropServices.FieldOffset(40)]
        public System.UInt32 KernelTime;
        [System.Runtime.InteropServices.FieldOffset(44)]
        public System.UInt32 UserTime;
        [System.Runtime.InteropServices.FieldOffset(40)]
        public System.UInt64 ProcessorTime;
    };
    [System.Runtime.InteropServices.StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct MofField
    {
        /// <summary>
        /// DataPtr is 64 bits wide in every process, and Length at offset 8 leaves bytes 12 to 15
        /// unused within the 16-byte size.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public System.UInt64 DataPtr;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public System.UInt32 Length;
    }    
}

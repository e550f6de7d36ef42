/*
 * Builds a native trace message in one unmanaged block: a header, then a run of MOF field
 * descriptors, then a small data area of 16-bit values. Each string argument is copied into its
 * own unmanaged buffer. Callers set the GUID and message number and add string arguments before
 * calling ToPointer. The returned pointer stays usable only until Dispose or the finalizer frees
 * the block and the string buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ElteLix.Library.NTrace
{
    public class TraceMessageBuilder : IDisposable
    {
        private static readonly int sizeofEventTraceHeader = Marshal.SizeOf(typeof(EventTraceHeader));
        private static readonly int sizeofMofField = Marshal.SizeOf(typeof(MofField));
        private IntPtr message;
        /// <summary>
        /// Holds the unmanaged UTF-16 copies of the arguments that the MOF fields point to, kept so
        /// FreeMemory can release them.
        /// </summary>
        private IList<IntPtr> stringPointers;
        /// <summary>
        /// Next free slot for a header or MOF field, moving forward from the start of the message.
        /// </summary>
        private IntPtr writePosition;
        /// <summary>
        /// Next free slot in the data area that follows all MOF fields, where the ushort values
        /// that fields point to are stored.
        /// </summary>
        private IntPtr dataPointer;
        private Guid messageGuid;
        private int messageNumber;
        private IList<string> arguments;

        public TraceMessageBuilder()
        {
            arguments = new List<string>();
            stringPointers = new List<IntPtr>();
        }

        public Guid MessageGuid
        {
            set { messageGuid = value; }
        }

        public int MessageNumber
        {
            set { messageNumber = value; }
        }

        public void AddStringArgument(string argument)
        {
            arguments.Add(argument);
        }

        public IntPtr ToPointer()
        {
            // Turns finalization back on in case an earlier Dispose suppressed it, since this call
            // allocates new unmanaged memory.
            GC.ReRegisterForFinalize(this);

            // There is one field for the message number, two per argument (size and text), and one
            // empty terminator, so two arguments give 6 fields.
            var mofFieldCount = arguments.Count*2 + 2;
            // The data area holds the message number plus one size per argument, so two arguments
            // add 2 + 4 bytes after the fields.
            var messageSize = sizeofEventTraceHeader
                              + sizeofMofField * mofFieldCount
                              + sizeof(ushort)
                              + sizeof(ushort)*arguments.Count;

            var eventTraceHeader = new EventTraceHeader
            {
                Size = (ushort)messageSize,
                Guid = messageGuid,
                Version = 255,
                Flags = TraceHeaderFlags.UseGuid | TraceHeaderFlags.DataAttached 
            };

            message = Marshal.AllocHGlobal((int)messageSize);
            writePosition = message;
            dataPointer = NativeMethods.MovePointer(message, sizeofEventTraceHeader + sizeofMofField * mofFieldCount);

            WriteHeader(eventTraceHeader);
            WriteMessageNumber();

            for (var i = 0; i < arguments.Count; i++)
                WriteString(arguments[i]);

            WriteTerminator();

            return message;
        }

        private void WriteTerminator()
        {
            Marshal.StructureToPtr(new MofField(), writePosition, false);
        }

        private void WriteString(string argument)
        {
            var argumentPointer = Marshal.StringToHGlobalUni(argument);
            stringPointers.Add(argumentPointer);

            ushort size = 0;
            // The byte count excludes the null terminator, so "ab" gives 4, while null or empty
            // gives 0.
            if (!string.IsNullOrEmpty(argument))
                size = (ushort)Encoding.Unicode.GetByteCount(argument);

            WriteUShort(size);

            Marshal.StructureToPtr(new MofField
            {
                Length = size,
                DataPtr = (ulong)argumentPointer
            }, writePosition, false);

            MoveWritePointer(sizeofMofField);
        }

        private void WriteMessageNumber()
        {
            WriteUShort((ushort)messageNumber);
        }

        private void WriteUShort(ushort value)
        {
            // Each ushort is first described by a 2-byte field pointing into the data area, and
            // then the value itself is stored at that spot.
            Marshal.StructureToPtr(new MofField
            {
                Length = (uint)sizeof(ushort),
                DataPtr = (ulong)dataPointer
            }, writePosition, false);

            MoveWritePointer(sizeofMofField);

            Marshal.StructureToPtr(value, dataPointer, false);
            MoveDataPointer(sizeof(ushort));
        }

        private void MoveWritePointer(int amount)
        {
            writePosition = NativeMethods.MovePointer(writePosition, amount);
        }

        private void MoveDataPointer(int amount)
        {
            dataPointer = NativeMethods.MovePointer(dataPointer, amount);
        }


        private void WriteHeader(EventTraceHeader eventTraceHeader)
        {
            Marshal.StructureToPtr(eventTraceHeader, writePosition, false);
            MoveWritePointer(sizeofEventTraceHeader);
        }

        ~TraceMessageBuilder()
        {
            FreeMemory();
        }

        public void Dispose()
        {
            // Memory is freed only when a message was built; otherwise the finalizer stays
            // registered.
            if (message != IntPtr.Zero)
            {
                GC.SuppressFinalize(this);
                FreeMemory();
            }
        }

        private void FreeMemory()
        {
            for (var i = 0; i < stringPointers.Count; i++)
                if (stringPointers[i] != IntPtr.Zero)
                    Marshal.FreeHGlobal(stringPointers[i]);

            // Clearing the list stops a later FreeMemory call from releasing the same string
            // buffers twice.
            stringPointers.Clear();

            Marshal.FreeHGlobal(message);

            message = IntPtr.Zero;
        }
    }
}

/*
 * Registers one control GUID with classic ETW and writes string events while a trace session has
 * enabled it. The constructor copies the GUID to unmanaged memory and registers OnControl as the
 * callback. ETW calls OnControl to enable or disable the provider, which sets the session handle
 * and Enabled. Trace checks Enabled, builds a message with TraceMessageBuilder, and passes it to
 * TraceEvent with the stored handle. Dispose unregisters the GUID and clears Enabled.
 */
using System;
using System.Runtime.InteropServices;
using ElteLix.Library.NTrace;

namespace ElteLix.Library
{
    /// <summary>
    /// Classic (MOF) ETW provider: registers a control GUID and, while a trace session has enabled
    /// it, writes string events through TraceMessageBuilder. Where ETW is missing it stays disabled.
    /// </summary>
    internal sealed class EtwProvider : IDisposable
    {
        private delegate uint ControlCallback(TraceEnableState requestCode, IntPtr context, IntPtr bufferSize, IntPtr buffer);

        [StructLayout(LayoutKind.Sequential)]
        private struct TraceGuidRegistration
        {
            public IntPtr Guid;
            public IntPtr RegHandle;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterTraceGuids(ControlCallback requestAddress, IntPtr requestContext, ref Guid controlGuid, uint guidCount,
            ref TraceGuidRegistration traceGuidReg, string mofImagePath, string mofResourceName, out ulong registrationHandle);

        [DllImport("advapi32.dll")]
        private static extern uint UnregisterTraceGuids(ulong registrationHandle);

        [DllImport("advapi32.dll")]
        private static extern ulong GetTraceLoggerHandle(IntPtr buffer);

        [DllImport("advapi32.dll")]
        private static extern uint TraceEvent(ulong sessionHandle, IntPtr eventTrace);

        /// <summary>
        /// The delegate is kept in a field so the garbage collector cannot collect it while native
        /// code still holds its function pointer.
        /// </summary>
        private readonly ControlCallback callback;
        private readonly IntPtr guidPointer;
        private ulong registrationHandle;
        private ulong sessionHandle;

        public EtwProvider(Guid providerGuid)
        {
            callback = OnControl;
            guidPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
            Marshal.StructureToPtr(providerGuid, guidPointer, false);
            var registration = new TraceGuidRegistration { Guid = guidPointer };
            try
            {
                // If advapi32 or the export is missing, the exception is swallowed and
                // registrationHandle stays 0. Enabled then stays false, so Trace does nothing and
                // Dispose skips unregistering.
                RegisterTraceGuids(callback, IntPtr.Zero, ref providerGuid, 1, ref registration, null, null, out registrationHandle);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public bool Enabled { get; private set; }

        public void Trace(Guid eventGuid, string message)
        {
            // Returns before building a message when no session is listening.
            if (!Enabled)
            {
                return;
            }
            using (var builder = new TraceMessageBuilder())
            {
                builder.MessageGuid = eventGuid;
                builder.AddStringArgument(message);
                var result = TraceEvent(sessionHandle, builder.ToPointer());
                // A nonzero Win32 status from TraceEvent reaches the caller as a Win32Exception.
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception((int)result);
                }
            }
        }

        private uint OnControl(TraceEnableState requestCode, IntPtr context, IntPtr bufferSize, IntPtr buffer)
        {
            if (requestCode == TraceEnableState.Enabled)
            {
                // GetTraceLoggerHandle takes the session handle from the buffer that ETW passes
                // in; later TraceEvent calls write to that session.
                sessionHandle = GetTraceLoggerHandle(buffer);
                Enabled = true;
            }
            else if (requestCode == TraceEnableState.Disabled)
            {
                Enabled = false;
                sessionHandle = 0;
            }
            // Any other request code leaves the state unchanged, and the callback reports success.
            return 0;
        }

        public void Dispose()
        {
            // The guard lets Dispose run more than once without unregistering twice.
            if (registrationHandle != 0)
            {
                UnregisterTraceGuids(registrationHandle);
                registrationHandle = 0;
            }
            Enabled = false;
        }
    }
}

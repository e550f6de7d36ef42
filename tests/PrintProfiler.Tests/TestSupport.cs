using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using ElteLix.Library;
using Microsoft.Win32;
using Xunit;

// The tests share the profiler's registry key and the process-wide Log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    /// <summary> Builds ElteLix.Library objects the way the spooler calls fill them, and temp folders. </summary>
    static class TestSupport
    {
        public static string TrackerRootKey
        {
            get { return (IntPtr.Size == 8) ? Resources.Registry.TrackerRootKeyW64 : Resources.Registry.TrackerRootKeyW32; }
        }

        public static void DeleteTrackerKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(TrackerRootKey, false);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "PrintProfilerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A printer as GetPrinter level 2 describes it. Made without its constructor, which also
        /// looks the printer up in System.Drawing's printer settings (CUPS under Mono).
        /// </summary>
        public static PrinterInformation Printer(NativeMethods.PRINTER_INFO_2 info, bool colorCapable)
        {
            var printer = (PrinterInformation)FormatterServices.GetUninitializedObject(typeof(PrinterInformation));
            const BindingFlags fields = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(PrinterInformation).GetField("printerInfo2", fields).SetValue(printer, info);
            typeof(PrinterInformation).GetField("printerInfoLevel", fields).SetValue(printer, 2);
            // DeviceCapabilities is winspool's: the answer it would give is set beforehand.
            typeof(PrinterInformation).GetField("colorCapable", fields).SetValue(printer, (bool?)colorCapable);
            return printer;
        }

        /// <summary> A job as GetJob/EnumJobs level 2 describes it, with its DEVMODE in native memory as the spooler hands it over. </summary>
        public static PrintJobInformation Job(string queueName, NativeMethods.JOB_INFO_2 info, DevMode? devMode)
        {
            var devModePointer = IntPtr.Zero;
            try
            {
                if (devMode.HasValue)
                {
                    var dm = devMode.Value;
                    dm.Size = (short)Marshal.SizeOf(typeof(DevMode));
                    devModePointer = Marshal.AllocHGlobal(dm.Size);
                    Marshal.StructureToPtr(dm, devModePointer, false);
                    info.pDevMode = devModePointer;
                }
                return (PrintJobInformation)typeof(PrintJobInformation)
                    .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string), typeof(NativeMethods.JOB_INFO_2) }, null)
                    .Invoke(new object[] { queueName, info });
            }
            finally
            {
                if (devModePointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devModePointer);
                }
            }
        }
    }
}

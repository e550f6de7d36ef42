using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ElteLix.AssetManagement.Library.Security;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// Helpers shared by the agent programs: files and caches, device dumps, kernel events,
    /// message boxes and window helpers.
    /// </summary>
    public static class Utility
    {
        public const int WM_GETMINMAXINFO = 0x0024;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_SIZE = 0xF000;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_RESTORE = 0xF120;

        private const string TaggedFilenameFormat = "yyyyMMdd'T'HHmmssfff'Z'";

        /// <summary>
        /// Edge or corner a borderless window is resized from (the SC_SIZE sub-command).
        /// </summary>
        public enum ResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8,
        }

        /// <summary>
        /// True when the current user is an administrator (elevated).
        /// </summary>
        public static bool IsUserAnAdmin
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        public static Image ShieldIconImage => SystemIcons.Shield.ToBitmap();

        public static System.Windows.Media.ImageSource ShieldIconImageSource =>
            System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Shield.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

        /// <summary>
        /// Logs an exception nobody caught (AppDomain.UnhandledException handler).
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.LogError(e.ExceptionObject as Exception, "[Utility] (OnUnhandledException) Unhandled exception, terminating: {0}", e.IsTerminating);
        }

        public static EventWaitHandle CreateSecuredEvent(string name)
        {
            return CreateSecuredEvent(name, out _);
        }

        /// <summary>
        /// Opens or creates a named manual-reset event that every user may wait on and signal, so
        /// the service and the desktop programs can share it.
        /// </summary>
        public static EventWaitHandle CreateSecuredEvent(string name, out bool created)
        {
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
            try
            {
                return new EventWaitHandle(false, EventResetMode.ManualReset, name, out created, security);
            }
            catch (NotSupportedException)
            {
                // Access control on kernel objects is Windows-only.
                return new EventWaitHandle(false, EventResetMode.ManualReset, name, out created);
            }
        }

        public static DialogResult MessageBoxTimeout(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, int timeoutInMilliseconds)
        {
            return MessageBoxTimeout(owner, text, caption, (int)buttons | (int)icon, timeoutInMilliseconds);
        }

        /// <summary>
        /// A message box that closes by itself after the timeout (user32 MessageBoxTimeout);
        /// <paramref name="style"/> holds the MB_* button and icon flags.
        /// </summary>
        public static DialogResult MessageBoxTimeout(IWin32Window owner, string text, string caption, int style, int timeoutInMilliseconds)
        {
            return (DialogResult)NativeMethods.MessageBoxTimeout(owner?.Handle ?? IntPtr.Zero, text, caption, style, 0, timeoutInMilliseconds);
        }

        /// <summary>
        /// Removes the "downloaded from the internet" mark (Zone.Identifier stream) of a file.
        /// </summary>
        public static void UnBlockFile(string fileName)
        {
            try
            {
                NativeMethods.DeleteFile(fileName + ":Zone.Identifier");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No Windows file API (e.g. Mono): there are no alternate data streams to remove.
            }
        }

        public static void DeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.SetAttributes(fileName, FileAttributes.Normal);
                File.Delete(fileName);
            }
        }

        public static bool TryDeleteFile(string fileName)
        {
            try
            {
                DeleteFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utility] (TryDeleteFile) Failed to delete '{0}'. {1}", fileName, ex.Message);
                return false;
            }
        }

        public static void EnsureFolderCreated(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Writes an object as data-contract XML, AES-encrypted when asked.
        /// </summary>
        public static void SaveToFile<T>(T value, string fileName, bool encrypt)
        {
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                bytes = stream.ToArray();
            }

            if (encrypt)
            {
                bytes = AesCryptor.Encrypt(bytes, KeyGenerator.SharedKeyGenerator());
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            EnsureFolderCreated(folder);
            File.WriteAllBytes(fileName, bytes);
        }

        /// <summary>
        /// Reads an object written by <see cref="SaveToFile{T}"/>.
        /// </summary>
        public static T LoadFromFile<T>(string fileName, bool encrypted)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            if (encrypted)
            {
                bytes = AesCryptor.Decrypt(bytes, KeyGenerator.SharedKeyGenerator());
            }

            using (var stream = new MemoryStream(bytes))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// A file name part that records a time (UTC, to the millisecond).
        /// </summary>
        public static string ToTaggedFilename(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString(TaggedFilenameFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The time recorded by <see cref="ToTaggedFilename"/> in a file name (path and extension are
        /// ignored); null when the name holds none.
        /// </summary>
        public static DateTime? FromTaggedFilename(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            return DateTime.TryParseExact(name, TaggedFilenameFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime result)
                ? result
                : (DateTime?)null;
        }

        /// <summary>
        /// Writes devices as an indented JSON array; a relative file name lies in the diagnostics folder.
        /// </summary>
        public static void DumpDevices(IList<Device> devices, string fileName)
        {
            DumpDevices(devices, fileName, false, true);
        }

        /// <summary>
        /// Writes devices as JSON: with <paramref name="append"/>, one device a line added to the
        /// file (read back with <c>GetDevicesFromFile(file, true)</c>); else as one JSON array.
        /// </summary>
        public static void DumpDevices(IList<Device> devices, string fileName, bool append, bool indent)
        {
            string path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(AgentConfiguration.AgentConfiguration.Instance.Product.DiagnosticsPath, fileName);
            EnsureFolderCreated(Path.GetDirectoryName(path));
            if (append)
            {
                var lines = devices.Select(device => ToJson(device, typeof(Device), false));
                File.AppendAllLines(path, lines, Encoding.UTF8);
            }
            else
            {
                File.WriteAllText(path, ToJson(devices.ToArray(), typeof(Device[]), indent), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Reads devices written by <see cref="DumpDevices(IList{Device}, string, bool, bool)"/>.
        /// </summary>
        public static List<Device> GetDevicesFromFile(string fileName, bool appended)
        {
            if (appended)
            {
                return File.ReadAllLines(fileName, Encoding.UTF8)
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => (Device)FromJson(line, typeof(Device)))
                    .ToList();
            }

            return ((Device[])FromJson(File.ReadAllText(fileName, Encoding.UTF8), typeof(Device[]))).ToList();
        }

        /// <summary>
        /// The host's identity for the health report and the status window.
        /// </summary>
        public static AgentInfo GetAgentDefaultInformation()
        {
            var info = new AgentInfo
            {
                AgentVersion = AgentConfiguration.AgentConfiguration.Instance.Product.Version?.ToString(),
                NetworkHostName = Dns.GetHostName(),
                OperatingSystem = Environment.OSVersion.VersionString,
            };

            try
            {
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetIPProperties())
                    .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
                    .FirstOrDefault(properties => properties.UnicastAddresses.Any(address => address.Address.AddressFamily == AddressFamily.InterNetwork));
                var unicast = adapter?.UnicastAddresses.First(address => address.Address.AddressFamily == AddressFamily.InterNetwork);
                info.IPv4Address = unicast?.Address.ToString();
                info.IPv4SubnetMask = unicast?.IPv4Mask?.ToString();
                info.IPv4Gateway = adapter?.GatewayAddresses.FirstOrDefault(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utility] (GetAgentDefaultInformation) Failed to read the network settings. {0}", ex.Message);
            }

            return info;
        }

        /// <summary>
        /// The <c>Value</c> of an attribute placed on an enum value (e.g. <see cref="DisplayNameAttribute"/>
        /// on <see cref="AgentState"/>); the value's name when it has none.
        /// </summary>
        public static TValue GetAttributeValue<TAttribute, TValue>(Enum value) where TAttribute : Attribute
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(TAttribute), false).OfType<TAttribute>().FirstOrDefault();
            var property = typeof(TAttribute).GetProperty("Value");
            return attribute != null && property != null ? (TValue)property.GetValue(attribute) : (TValue)(object)value.ToString();
        }

        /// <summary>
        /// Starts resizing a borderless window from an edge or corner, as if its frame was dragged.
        /// </summary>
        public static void ResizeWindow(IntPtr windowHandle, ResizeDirection direction)
        {
            NativeMethods.SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE + (int)direction), IntPtr.Zero);
        }

        /// <summary>
        /// WM_GETMINMAXINFO handling that keeps a maximized borderless window inside the monitor's
        /// work area (off the task bar).
        /// </summary>
        public static void WmGetMinMaxInfo(IntPtr windowHandle, IntPtr lParam)
        {
            var minMaxInfo = (NativeMethods.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(NativeMethods.MINMAXINFO));
            IntPtr monitor = NativeMethods.MonitorFromWindow(windowHandle, NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                var monitorInfo = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
                NativeMethods.GetMonitorInfo(monitor, ref monitorInfo);
                var work = monitorInfo.rcWork;
                var whole = monitorInfo.rcMonitor;
                minMaxInfo.ptMaxPosition.x = Math.Abs(work.left - whole.left);
                minMaxInfo.ptMaxPosition.y = Math.Abs(work.top - whole.top);
                minMaxInfo.ptMaxSize.x = Math.Abs(work.right - work.left);
                minMaxInfo.ptMaxSize.y = Math.Abs(work.bottom - work.top);
            }

            Marshal.StructureToPtr(minMaxInfo, lParam, true);
        }

        private static string ToJson(object value, Type type, bool indent)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, indent))
                {
                    new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(writer, value);
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static object FromJson(string json, Type type)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
            }
        }
    }
}

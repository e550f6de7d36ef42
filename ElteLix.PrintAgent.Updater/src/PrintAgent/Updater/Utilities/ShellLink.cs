/*
 * Reads and rewrites the target of a shortcut file through the shell's ShellLink COM object.
 * IPersistFile loads and saves the .lnk file, and IShellLinkW reads and sets its path. Each method
 * creates its own COM object, loads the file, and reads the target into a MAX_PATH-sized buffer.
 * The object is released in a finally block. UpdateLinkTarget passes the old target to a callback,
 * sets the returned path and its folder as the working directory, then saves the same file.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ElteLix.PrintAgent.Updater.Utilities
{
    /// <summary>
    /// Reads and rewrites the target of a .lnk file through the shell's ShellLink COM object.
    /// </summary>
    public static class ShellLink
    {
        /// <summary>
        /// Capacity of the StringBuilder that GetPath fills; the buffer length passed to GetPath is
        /// this capacity.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Access mode handed to IPersistFile.Load.
        /// </summary>
        private const int STGM_READ = 0;

        public static string GetLinkTarget(string lnkFile)
        {
            // Casting the new COM object to IShellLinkW performs a QueryInterface, and a failed
            // cast throws InvalidCastException.
            var link = (IShellLinkW)new ShellLinkObject();
            try
            {
                ((IPersistFile)link).Load(lnkFile, STGM_READ);
                var target = new StringBuilder(MAX_PATH);
                IntPtr findData = IntPtr.Zero;
                // A zero find-data pointer and zero flags ask only for the path string, with no
                // WIN32_FIND_DATA filled in.
                link.GetPath(target, target.Capacity, findData, 0);
                return target.ToString();
            }
            finally
            {
                // Runs even when Load or GetPath throws, such as for a missing file, so the COM
                // reference is never left to the finalizer.
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// Replaces the target with what getNewTarget makes of the old one; the working directory
        /// follows the new target's folder.
        /// </summary>
        public static void UpdateLinkTarget(string lnkFile, Func<string, string> getNewTarget)
        {
            var link = (IShellLinkW)new ShellLinkObject();
            try
            {
                var file = (IPersistFile)link;
                file.Load(lnkFile, STGM_READ);
                var target = new StringBuilder(MAX_PATH);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);

                // The callback gets the current target, and its result becomes both the path and,
                // through its folder, the working directory.
                string newTarget = getNewTarget(target.ToString());
                link.SetPath(newTarget);
                // For "C:\App\v2\agent.exe" the working directory becomes "C:\App\v2".
                link.SetWorkingDirectory(System.IO.Path.GetDirectoryName(newTarget));
                // Writes back to the file that was loaded, with remember set to true.
                file.Save(lnkFile, true);
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// CLSID of the shell's ShellLink coclass, so "new ShellLinkObject()" creates that COM
        /// object.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkObject
        {
        }

        /// <summary>
        /// The methods must stay in the interface's vtable order; reordering or removing one makes
        /// calls land on the wrong slot.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int iconIndex);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// GetClassID comes first because IPersistFile extends IPersist, and the vtable order must
        /// be kept here too.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010b-0000-0000-C000-000000000046")]
        private interface IPersistFile
        {
            void GetClassID(out Guid classId);
            /// <summary>
            /// PreserveSig returns the raw HRESULT as an int instead of turning S_FALSE or failures
            /// into exceptions.
            /// </summary>
            [PreserveSig] int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, int mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string fileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
        }
    }
}

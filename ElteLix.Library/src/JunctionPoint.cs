/*
 * Creates, reads, tests and removes NTFS junction points by opening the directory itself with
 * CreateFile and sending reparse-point control codes through DeviceIoControl. Each public method
 * checks its paths first, then opens the directory with OpenJunctionPoint, allocates an unmanaged
 * buffer with SafeLocalAllocHandle, and runs the native call inside Misc.AccessSafeHandle, whose
 * false result becomes a PSException. Create writes a mount-point reparse buffer whose name bytes
 * come from NormalizeTargetDirectory. GetTarget and IsJunctionPoint share GetJunctionPointTarget,
 * which yields null when the directory holds no mount-point reparse data. Delete strips the
 * reparse data and then removes the directory.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ElteLix.Library.Properties;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
    /// <summary>
    /// Methods for working with NTFS junction points.  There are no public constructors because
    /// all methods are static.
    /// </summary>
    public static class JunctionPoint
    {
        /// <summary>
        /// Create NTFS junction point.
        /// </summary>
        /// <param name="sourceDirectory">The directory that will appear to be a real directory.</param>
        /// <param name="targetDirectory">The directory to be referenced by the junction point.</param>
        /// <param name="overwrite">True to overwrite the source directory if it exists.</param>
        public static void Create(string sourceDirectory, string targetDirectory, bool overwrite)
        {
            // Both paths are checked before anything touches the disk, so a missing target never
            // leaves a newly created source directory behind.
            ValidateTarget(targetDirectory);
            ValidateSource(sourceDirectory, overwrite);

            // With overwrite true an existing directory is reused as it is; without it
            // ValidateSource has already thrown for an existing path, so reaching here means the
            // directory must be created.
            if (!Directory.Exists(sourceDirectory))
            {
                Directory.CreateDirectory(sourceDirectory);
            }

            byte[] targetDirBytes = NormalizeTargetDirectory(targetDirectory);
            NativeMethods.REPARSE_DATA_BUFFER reparseDataBuffer = new NativeMethods.REPARSE_DATA_BUFFER();

            // The substitute name starts at offset 0 of the path area, and the print name is left
            // empty. For a normalized path of 10 characters, SubstituteNameLength is 20 and
            // PrintNameOffset is 20 plus sizeof_wchar_t.
            reparseDataBuffer.ReparseTag = NativeMethods.Constants.IO_REPARSE_TAG_MOUNT_POINT;
            reparseDataBuffer.SubstituteNameLength = (ushort)targetDirBytes.Length;
            reparseDataBuffer.SubstituteNameOffset = 0;
            reparseDataBuffer.PrintNameLength = 0;
            reparseDataBuffer.PrintNameOffset = (ushort)(reparseDataBuffer.SubstituteNameLength + NativeMethods.Constants.sizeof_wchar_t);
            // FYI:  8 = 4 * sizeof(unit16) = offsetof(REPARSE_DATA_BUFFER, GenericReparseBuffer);
            reparseDataBuffer.ReparseDataLength = (ushort)(8 + reparseDataBuffer.SubstituteNameLength + 4);

            // The header is followed by the name bytes plus the same 4 extra bytes counted in
            // ReparseDataLength; a 20-byte name gives the header size plus 24.
            int bufferSize =
                Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER)) + reparseDataBuffer.SubstituteNameLength + 4;

            using (SafeFileHandle junctionPointHandle = OpenJunctionPoint(sourceDirectory, NativeMethods.CreateFileAccess.GenericWrite))
            using (SafeLocalAllocHandle junctionPointBufferHandle = SafeLocalAllocHandle.Allocate(bufferSize))
            {
                bool accessedSafeHandle = Misc.AccessSafeHandle(junctionPointBufferHandle, delegate(IntPtr bufferPtr)
                {
                    Marshal.StructureToPtr(reparseDataBuffer, bufferPtr, false);
                    // The path bytes go right after the marshalled header, which is where
                    // SubstituteNameOffset 0 points.
                    Marshal.Copy(targetDirBytes,
                                 0,
                                 IntPtr.Add(bufferPtr, Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER))),
                                 targetDirBytes.Length);

                    int notUsed;
                    bool deviceIoControlOK = NativeMethods.DeviceIoControl(junctionPointHandle, NativeMethods.Constants.FSCTL_SET_REPARSE_POINT,
                                                                            bufferPtr, bufferSize,
                                                                            IntPtr.Zero, 0, out notUsed, IntPtr.Zero);
                    if (!deviceIoControlOK)
                    {
                        // The error code is read at once after the failed call, before any other
                        // interop call could replace it.
                        int nativeError = Marshal.GetLastWin32Error();
                        throw new Win32Exception(nativeError,
                            string.Format(CultureInfo.CurrentCulture,
                                          SR.CreateJunctionPointFailed,
                                          sourceDirectory,
                                          targetDirectory,
                                          Misc.GetWin32SystemMessage(nativeError)));
                    }
                });

                if (!accessedSafeHandle)
                {
                    throw new PSException(SR.CouldNotAccessReparseDataBuffer);
                }
            }
        }

        /// <summary>
        /// Deletes the junction point.
        /// </summary>
        /// <param name="sourceDirectory">The directory that regardless if it has no
        /// children, contains children, appears to be a directory that represents the junction
        /// point.</param>
        public static void Delete(string sourceDirectory)
        {
            // The single-argument check only requires that the directory exists.
            ValidateSource(sourceDirectory);

            // Only the tag is filled in, because deleting a reparse point needs just the header
            // and no name data.
            NativeMethods.REPARSE_DATA_BUFFER reparseDataBuffer = new NativeMethods.REPARSE_DATA_BUFFER();
            reparseDataBuffer.ReparseTag = NativeMethods.Constants.IO_REPARSE_TAG_MOUNT_POINT;

            using (SafeFileHandle hDir = OpenJunctionPoint(sourceDirectory, NativeMethods.CreateFileAccess.GenericWrite))
            using (SafeLocalAllocHandle junctionPointBufferHandle = SafeLocalAllocHandle.Allocate(Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER))))
            {
                bool accessedSafeHandle = Misc.AccessSafeHandle(junctionPointBufferHandle, delegate(IntPtr bufferPtr)
                {
                    Marshal.StructureToPtr(reparseDataBuffer, bufferPtr, false);

                    int notUsed;
                    // The input length 8 covers only the header fields up to the start of the
                    // data, as the header comment in Create explains.
                    bool ok = NativeMethods.DeviceIoControl(
                        hDir, NativeMethods.Constants.FSCTL_DELETE_REPARSE_POINT, bufferPtr,
                        8, IntPtr.Zero, 0, out notUsed,
                        IntPtr.Zero
                    );
                    if (!ok)
                    {
                        int nativeError = Marshal.GetLastWin32Error();

                        // A plain directory is reported as an IOException rather than a
                        // Win32Exception, so callers can tell "not a junction" apart from a real
                        // failure.
                        if (NativeMethods.Constants.ERROR_NOT_A_REPARSE_POINT == nativeError)
                        {
                            throw new IOException(string.Format(
                                CultureInfo.CurrentCulture,
                                SR.DirectoryIsNotAJunctionPoint,
                                sourceDirectory));
                        }

                        throw new Win32Exception(
                            nativeError,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                SR.DeleteJunctionPointFailed,
                                sourceDirectory));
                    }
                });

                if (!accessedSafeHandle)
                {
                    throw new PSException(
                        SR.CouldNotAccessReparseDataBuffer);
                }
            }

            // Directory.Delete is not recursive here, so it throws an IOException if the directory
            // still has entries; that exception is wrapped with the junction-specific message.
            try
            {
                Directory.Delete(sourceDirectory);
            }
            catch (IOException exception)
            {
                throw new IOException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        SR.DeleteJunctionPointFailed,
                        sourceDirectory),
                    exception);
            }
        }

        /// <summary>
        /// Gets the target of the specified NTFS junction point.
        /// </summary>
        /// <param name="sourceDirectory">The directory representing the junction point.</param>
        /// <returns>The target of the junction point.</returns>
        public static string GetTarget(string sourceDirectory)
        {
            ValidateSource(sourceDirectory);
            string target = GetJunctionPointTarget(sourceDirectory);

            // Null from the helper means either that no reparse data is present or that the tag is
            // not a mount point; both cases are reported the same way.
            if (target == null)
            {
                throw new IOException(string.Format(CultureInfo.CurrentCulture, SR.DirectoryIsNotAJunctionPoint, sourceDirectory));
            }

            return target;
        }

        private static string GetJunctionPointTarget(string sourceDirectory)
        {
            string targetDirectory = null;

            // The directory is opened for read only, and a 16384-byte buffer receives the reparse
            // data; the same figure is passed as the output size so the two stay in step.
            using (SafeFileHandle hDir = OpenJunctionPoint(sourceDirectory, NativeMethods.CreateFileAccess.GenericRead))
            using (SafeLocalAllocHandle junctionPointBufferHandle = SafeLocalAllocHandle.Allocate(16384))
            {
                bool accessedSafeHandle = Misc.AccessSafeHandle(junctionPointBufferHandle, delegate(IntPtr bufferPtr)
                {
                    int bytesReturned;
                    bool ok = NativeMethods.DeviceIoControl(hDir, NativeMethods.Constants.FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, bufferPtr, 16384, out bytesReturned, IntPtr.Zero);

                    if (!ok)
                    {
                        int nativeError = Marshal.GetLastWin32Error();

                        if (NativeMethods.Constants.ERROR_NOT_A_REPARSE_POINT == nativeError)
                        {
                            // Returning from the delegate leaves targetDirectory null, which the
                            // callers treat as "not a junction point".
                            return;
                        }

                        throw new Win32Exception(nativeError);
                    }

                    NativeMethods.REPARSE_DATA_BUFFER reparseDataBuffer = (NativeMethods.REPARSE_DATA_BUFFER)Marshal.PtrToStructure(bufferPtr, typeof(NativeMethods.REPARSE_DATA_BUFFER));

                    // Reparse data with any other tag is also treated as not a junction, so
                    // targetDirectory stays null.
                    if (NativeMethods.Constants.IO_REPARSE_TAG_MOUNT_POINT != reparseDataBuffer.ReparseTag)
                    {
                        return;
                    }

                    byte[] targetDirBytes = new byte[reparseDataBuffer.SubstituteNameLength];
                    // SubstituteNameOffset is counted from the end of the fixed header, matching
                    // the layout Create writes.
                    Marshal.Copy(IntPtr.Add(bufferPtr, Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER)) + reparseDataBuffer.SubstituteNameOffset), targetDirBytes, 0, reparseDataBuffer.SubstituteNameLength);
                    targetDirectory = Encoding.Unicode.GetString(targetDirBytes);

                    // Removing the prefix undoes what NormalizeTargetDirectory added, so callers
                    // get an ordinary path back.
                    if (targetDirectory.StartsWith(NativeMethods.Constants.NtPathPrefix, StringComparison.Ordinal))
                    {
                        targetDirectory = targetDirectory.Substring(NativeMethods.Constants.NtPathPrefix.Length);
                    }
                });

                if (!accessedSafeHandle)
                {
                    throw new PSException(
                        SR.CouldNotAccessReparseDataBuffer);
                }

                return targetDirectory;
            }
        }

        /// <summary>
        /// Determines whether the specified directory is an NTFS junction point.
        /// </summary>
        /// <param name="sourceDirectory">The directory to check.</param>
        /// <returns>True if the directory is a junction point, false if the directory
        /// is not a junction point.</returns>
        public static bool IsJunctionPoint(string sourceDirectory)
        {
            ValidateSource(sourceDirectory);

            DirectoryInfo dir = new DirectoryInfo(sourceDirectory);
            // The attribute test is cheap, and && short-circuits, so the directory is only opened
            // and read when it carries the ReparsePoint attribute. The target lookup then filters
            // out reparse points that are not mount points.
            return (FileAttributes.ReparsePoint == (dir.Attributes & FileAttributes.ReparsePoint))
                && GetJunctionPointTarget(sourceDirectory) != null;
        }

        /// <summary>
        /// Turns the target into a full path with the NT prefix, strips trailing separators, caps
        /// the length and returns UTF-16 bytes ready to be copied after the reparse header.
        /// </summary>
        private static byte[] NormalizeTargetDirectory(string directory)
        {
            StringBuilder targetDir = new StringBuilder(System.IO.Path.GetFullPath(directory));

            // The prefix test looks at the argument as given, not at the expanded full path.
            if (!directory.StartsWith(NativeMethods.Constants.NtPathPrefix, StringComparison.Ordinal))
            {
                targetDir.Insert(0, NativeMethods.Constants.NtPathPrefix);
            }

            string directorySeparator = Convert.ToString(System.IO.Path.DirectorySeparatorChar, CultureInfo.InvariantCulture);

            // The original argument decides whether trimming happens at all; the do-while then
            // drops one character and keeps going while the builder still ends with a separator.
            // For example, "D:\data\" becomes the prefix plus "D:\data".
            if (directory.EndsWith(directorySeparator, StringComparison.Ordinal))
            {
                do
                {
                    targetDir.Remove(targetDir.Length - 1, 1);
                }
                while (targetDir.ToString().EndsWith(directorySeparator, StringComparison.Ordinal));
            }

            // Capping the path at 8184 characters keeps the encoded name at 16368 bytes at most,
            // so it fits the ushort length fields and the 16384-byte read buffer.
            return Encoding.Unicode.GetBytes(targetDir.ToString(0, Math.Min(targetDir.Length, 8184)));
        }

        private static SafeFileHandle OpenJunctionPoint(string junctionPointName,
                                                        NativeMethods.CreateFileAccess fileAccess)
        {
            // BackupSemantics is required to get a handle to a directory, and OpenReparsePoint
            // opens the junction itself instead of following it to its target.
            SafeFileHandle result =
                NativeMethods.CreateFile(
                    junctionPointName,
                    fileAccess,
                    // Share for read, write, and delete
                    NativeMethods.CreateFileShare.Read |
                        NativeMethods.CreateFileShare.Write |
                        NativeMethods.CreateFileShare.Delete,
                    IntPtr.Zero,
                    NativeMethods.CreateFileCreationDisposition.OpenExisting,
                    NativeMethods.CreateFileAttributes.BackupSemantics |
                        NativeMethods.CreateFileAttributes.OpenReparsePoint,
                    IntPtr.Zero);

            // Success is judged by the last Win32 error code, not by the returned handle, so any
            // code other than ERROR_SUCCESS throws.
            int nativeError = Marshal.GetLastWin32Error();
            if (NativeMethods.Constants.ERROR_SUCCESS != nativeError)
            {
                throw new Win32Exception(nativeError);
            }

            return result;
        }

        /// <summary>
        /// Used by Delete, GetTarget and IsJunctionPoint, all of which need an existing directory.
        /// </summary>
        private static void ValidateSource(string sourceDirectory)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                throw new DirectoryNotFoundException(
                    string.Format(CultureInfo.CurrentCulture, SR.DirectoryNotFound, sourceDirectory));
            }
        }
        /// <summary>
        /// Used by Create: an existing directory is accepted only when overwrite is true, while a
        /// file at the path is always rejected.
        /// </summary>
        private static void ValidateSource(string sourceDirectory, bool overwrite)
        {
            if (!overwrite && Directory.Exists(sourceDirectory))
            {
                throw new IOException(
                    string.Format(CultureInfo.CurrentCulture, SR.DirectoryAlreadyExists, sourceDirectory));
            }

            if (File.Exists(sourceDirectory))
            {
                throw new IOException(
                    string.Format(CultureInfo.CurrentCulture, SR.DirectoryNotADirectory, sourceDirectory));
            }
        }

        /// <summary>
        /// An existing file and a missing path raise different exceptions, so callers can tell a
        /// wrong kind of entry from an absent one.
        /// </summary>
        private static void ValidateTarget(string targetDirectory)
        {
            if (!Directory.Exists(targetDirectory))
            {
                if (File.Exists(targetDirectory))
                {
                    throw new IOException(
                        string.Format(CultureInfo.CurrentCulture, SR.DirectoryNotADirectory, targetDirectory));
                }

                throw new DirectoryNotFoundException(
                    string.Format(CultureInfo.CurrentCulture, SR.DirectoryNotFound, targetDirectory));
            }
        }
    }
}

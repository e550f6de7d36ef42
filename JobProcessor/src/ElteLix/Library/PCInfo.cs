/*
 * Provides file and directory deletion helpers, whose NoThrow forms swallow every exception and
 * report success as a bool, and an OS description string that a caller-assigned delegate can
 * override.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Ionic.Zip;
using System.IO;

namespace ElteLix.Library
{
    public static class FileOperations
    {
        /// <summary>
        /// File.SetAttributes throws when the file does not exist, so this method throws on a
        /// missing file even though File.Delete alone would not.
        /// </summary>
        public static void DeleteFile(string fileName)
        {
            File.SetAttributes(fileName, FileAttributes.Normal); // in case file comes from a source that is set read-only.
            File.Delete(fileName);
        }

        /// <summary>
        /// Returns false on any exception, including a missing file because of the attribute step
        /// in DeleteFile.
        /// </summary>
        public static bool DeleteFileNoThrow(string fileName)
        {
            bool success = false;
            try
            {
                DeleteFile(fileName);
                success = true;
            }
            catch (Exception) 
	        { 
	        }

            return success;
        }

        public static bool DeleteDirectoryNoThrow(string directoryName)
        {
            // Defaults to recursive deletion, removing all contents beneath the directory.
            return DeleteDirectoryNoThrow(directoryName, true);
        }

        public static bool DeleteDirectoryNoThrow(string directoryName, bool recursive)
        {
            bool success = false;
            try
            {
                Directory.Delete(directoryName, recursive);
                success = true;
            }
            catch (Exception)
            {
            }

            return success;
        }
    }

    public static class PCInfo
    {
        /// <summary>
        /// Public mutable hook; leaving it null, or having it return null or empty, falls back to
        /// the runtime's OS version string.
        /// </summary>
        public static Func<string> OSPlatFormStringRetriver;

        public static string OSPlatformString
        {
            get
            {
                var str = OSPlatFormStringRetriver?.Invoke();
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
                return Environment.OSVersion.VersionString;
            }
        }
    }
}

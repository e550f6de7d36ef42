/*
 * Helpers for the updater: its own version, a check that an assembly file carries the entry
 * assembly's public key token and a valid strong-name signature, and writing to the Windows event
 * log under a branded source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared
{
    internal static class UpdaterShared
    {
        public static Version UpdaterVersion => LazyUpdaterVersion.Value;

        /// <summary>
        /// Read once, on first access, from the product version of the file the executing assembly
        /// was loaded from.
        /// </summary>
        private static readonly Lazy<Version> LazyUpdaterVersion =
            new Lazy<Version>(() => new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));

        [SuppressMessage("Evritro", "APILog003:APICallForbidden", Justification = "Original legacy code.")]
        public static bool IsAssemblyTrusted(string fullPath)
        {
            // Only the entry assembly's token is trusted; a null or empty token is skipped by the
            // check below, so then no file passes.
            var trustedTokens = new List<byte[]>
            {
                Assembly.GetEntryAssembly()?.GetName().GetPublicKeyToken()
            };

            try
            {
                var asmName = AssemblyName.GetAssemblyName(fullPath);

                byte[] token = asmName.GetPublicKeyToken();

                // A different token, or none at all, rejects the file before its signature is
                // checked.
                if (!trustedTokens.Any(t => t != null && t.Length > 0 && t.SequenceEqual(token)))
                {
                    return false;
                }

                // The token alone is only metadata; the strong-name signature must also verify.
                bool wasVerified = false;
                // Passing true forces verification; the file passes only when the native call
                // reports success.
                return StrongNameSignatureVerificationEx(fullPath, true, ref wasVerified);
            }
            catch (Exception)
            {
                // Could not read AssemblyName (probably not managed assembly or 
                // no access permission)
                return false;
            }
        }

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        // Helper function to write to event log
        [SuppressMessage("Evritro", "APILog003:APICallForbidden", Justification = "Original legacy code.")]
        public static void WriteEventLog(string message, EventLogEntryType type)
        {
            string productName = $"{Common.Utilities.BrandingHelper.ProductShortName} Updater";

            // The source is created in the Application log on first use, then every entry goes
            // under that name.
            if (!EventLog.SourceExists(productName))
            {
                EventLog.CreateEventSource(productName, "Application");
            }

            EventLog.WriteEntry(productName, message, type);
        }
    }
}

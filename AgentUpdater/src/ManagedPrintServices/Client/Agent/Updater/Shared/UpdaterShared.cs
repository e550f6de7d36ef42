using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared
{
    internal static class UpdaterShared
    {
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(
            string wszFilePath,
            [MarshalAs(UnmanagedType.U1)] bool fForceVerification,
            [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        public static bool IsAssemblyTrusted(string fullPath)
        {
            // List of trusted tokens, including our own.
            var trustedTokens = new List<byte[]>
            {
                Assembly.GetEntryAssembly()?.GetName().GetPublicKeyToken()
            };

            try
            {
                // Reads only the assembly's identity from the file, without loading it; a missing
                // or non-.NET file throws and is caught below.
                var updaterAssemblyName = AssemblyName.GetAssemblyName(fullPath);
                var publicKeyToken = updaterAssemblyName.GetPublicKeyToken();
                // An unsigned file has no signature to verify; its empty token matches only an
                // unsigned updater.
                var wasVerified = false;
                if (publicKeyToken.Length > 0 && !StrongNameSignatureVerificationEx(fullPath, true, ref wasVerified))
                {
                    return false;
                }
                // Null tokens are skipped, so when there is no entry assembly nothing can match
                // and the result is false.
                return trustedTokens.Any(t => t != null && t.SequenceEqual(publicKeyToken));
            }
            catch (Exception)
            {
                // Interpret an error as a mistrust - better to not run!
                return false;
            }
        }

        /// <summary>
        /// Gets the updater's version (that's us!)
        /// </summary>
        /// <returns>The updater's version.</returns>
        public static Version UpdaterVersion => LazyUpdaterVersion.Value;

        /// <summary>
        /// Built on first use from the ProductVersion string, which must parse as a Version or the
        /// first access throws.
        /// </summary>
        private static readonly Lazy<Version> LazyUpdaterVersion = new Lazy<Version>(() => new Version(
            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));

        /// <summary>
        /// Writes to the event log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="type">Type.</param>
        public static void WriteEventLog(string message, EventLogEntryType type)
        {
            var source = string.Format(CultureInfo.CurrentCulture, "{0} Updater", BrandingHelper.ProductShortName);

            // Creating a source needs administrative rights, so the first call on a machine may
            // throw if run without them.
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "Application");
            }

            EventLog.WriteEntry(source, message, type);
        }
    }
}

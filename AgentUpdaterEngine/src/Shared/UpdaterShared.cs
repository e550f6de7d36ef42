/*
 * Gives the updater three helpers. The first accepts an assembly file only if it carries the entry
 * assembly's public key token and passes forced strong-name verification. The second exposes the
 * updater's product version, read once on first use. The third writes to the Application event log
 * under a source named after the product, creating that source when it is missing.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared
{
    internal static class UpdaterShared
    {
        /// <summary>
        /// The Version constructor throws if ProductVersion is not dotted numbers; with its default
        /// mode, Lazy caches that exception for every later read.
        /// </summary>
        private static readonly Lazy<Version> LazyUpdaterVersion = new Lazy<Version>(() => new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        /// <summary>
        /// Any exception, such as a missing file or a file that is not an assembly, yields false. A
        /// null entry assembly puts a null token in the list, which never matches.
        /// </summary>
        public static bool IsAssemblyTrusted(string fullPath)
        {
            var trustedPublicKeyTokens = new List<byte[]>
            {
                #pragma warning disable S2589 // Boolean expressions should not be gratuitous
                Assembly.GetEntryAssembly()?.GetName().GetPublicKeyToken(),
                #pragma warning restore S2589 // Boolean expressions should not be gratuitous
            };
            try
            {
                var fileAssemblyName = AssemblyName.GetAssemblyName(fullPath);
                byte[] publicKeyToken = fileAssemblyName.GetPublicKeyToken();
                bool wasVerified = false;
                // The checks short-circuit, so the native verification runs only after the tokens
                // match. Forcing verification passed as true requests a full check of the
                // signature.
                return publicKeyToken != null && publicKeyToken.Length > 0
                    && trustedPublicKeyTokens.Any(t => t != null && t.Length > 0 && t.SequenceEqual(publicKeyToken))
                    && StrongNameSignatureVerificationEx(fullPath, true, ref wasVerified);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Version UpdaterVersion => LazyUpdaterVersion.Value;

        public static void WriteEventLog(string message, EventLogEntryType type)
        {
            var applicationName = string.Format(CultureInfo.CurrentCulture, "{0} Updater", BrandingHelper.ProductShortName);
            // The source is registered in the Application log the first time it is missing, and
            // later calls reuse it.
            if (!EventLog.SourceExists(applicationName))
            {
                EventLog.CreateEventSource(applicationName, "Application");
            }
            EventLog.WriteEntry(applicationName, message, type);
        }
    }
}

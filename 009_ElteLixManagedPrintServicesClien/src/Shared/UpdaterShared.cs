using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared
{
    internal static class UpdaterShared
    {
        private static readonly Lazy<Version> LazyUpdaterVersion = new Lazy<Version>(() => new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));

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
                return trustedPublicKeyTokens.Any(t => t != null && t.SequenceEqual(publicKeyToken));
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
            if (!EventLog.SourceExists(applicationName))
            {
                EventLog.CreateEventSource(applicationName, "Application");
            }
            EventLog.WriteEntry(applicationName, message, type);
        }
    }
}

/*
 * Lets the agent read and write its server, proxy, printer and job-time values as strings in one
 * key-value store, under the Main storage type. Each typed accessor turns its value into text on
 * write and parses it back on read, with a fallback when the text is missing or does not parse.
 * The store is created on first use and kept until ReadCachedSettings drops it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Reads and writes LocalConfigImpl's server and proxy values in the key-value store of
    /// LocalConfigImpl.KeyValueStorageFactory, under the Constants value names. The proxy password
    /// is stored encrypted (SecurityUtil.Protect).
    /// </summary>
    internal static class SettingsCacheHelper
    {
        private static IKeyValueStorage storage;

        /// <summary>
        /// Built on first use: the factory's store when the factory is set and returns one,
        /// otherwise registry storage.
        /// </summary>
        private static IKeyValueStorage Storage => storage ?? (storage = LocalConfigImpl.KeyValueStorageFactory?.Invoke() ?? new RegistryKeyValueStorage());

        internal static string Read(string key) => Storage.ReadString(StorageType.Main, key);

        internal static void Write(string key, string value) => Storage.WriteString(StorageType.Main, key, value);

        public static void ReadCachedSettings()
        {
            // Clearing the field makes the next Read or Write create the store again through the
            // factory.
            storage = null;
        }

        public static void FlushApplicationSettings()
        {
        }

        public static CommunicationProtocolVersion ReadProtocolVersion()
        {
            // A missing or unparsable value gives V1.
            return Enum.TryParse(Read(Constants.RegValueServerProtocolVersion), out CommunicationProtocolVersion version) ? version : CommunicationProtocolVersion.V1;
        }

        public static void WriteProtocolVersion(CommunicationProtocolVersion version) => Write(Constants.RegValueServerProtocolVersion, version.ToString());

        public static string ReadServerUrl() => Read(Constants.RegValueNameSeverUrl);

        public static void WriteServerUrl(string value) => Write(Constants.RegValueNameSeverUrl, value);

        public static Uri ReadProxyUrl()
        {
            var value = Read(Constants.RegValueNameProxyUrl);
            // Empty gives null; a non-empty value that is not an absolute URI makes the Uri
            // constructor throw.
            return string.IsNullOrEmpty(value) ? null : new Uri(value);
        }

        public static void WriteProxyUrl(string value) => Write(Constants.RegValueNameProxyUrl, value);

        public static string ReadProxyUsername() => Read(Constants.RegValueNameProxyUsername);

        public static void WriteProxyUsername(string value) => Write(Constants.RegValueNameProxyUsername, value);

        public static string ReadProxyPassword()
        {
            var value = Read(Constants.RegValueNameProxyPassword);
            // Null and empty pass through as they are, matching WriteProxyPassword, so only stored
            // passwords go through Unprotect.
            return string.IsNullOrEmpty(value) ? value : SecurityUtil.Unprotect(value);
        }

        public static void WriteProxyPassword(string value) => Write(Constants.RegValueNameProxyPassword, string.IsNullOrEmpty(value) ? value : SecurityUtil.Protect(value));

        /// <summary>
        /// bool.ToString writes "True", which this case-insensitive compare reads back as true;
        /// anything else, including null, reads as false.
        /// </summary>
        public static bool ReadProxyBypassEnabled() => string.Equals(Read(Constants.RegValueNameProxyBypassEnabled), "true", StringComparison.OrdinalIgnoreCase);

        public static void WriteProxyBypassEnabled(bool value) => Write(Constants.RegValueNameProxyBypassEnabled, value.ToString());

        public static string ReadSecurePrinterName() => Read(Constants.RegValueSecurePrinterName);

        public static void WriteSecurePrinterName(string value) => Write(Constants.RegValueSecurePrinterName, value);

        public static string ReadCustomizedDomain() => Read(Constants.RegValueNameCustomizedDomain);

        public static void WriteCustomizedDomain(string value) => Write(Constants.RegValueNameCustomizedDomain, value);

        /// <summary>
        /// A missing value becomes an empty string, which Split turns into one empty element rather
        /// than an empty array.
        /// </summary>
        public static IList<Api> ReadPublicApis() => LocalConfig.ParsePublicApis((Read("PublicApis") ?? string.Empty).Split('|'));

        /// <summary>
        /// Each API is stored as Name=Endpoint, joined by '|', so two APIs give "a=x|b=y". A null
        /// list writes an empty string.
        /// </summary>
        public static void WritePublicApis(IList<Api> apis) => Write("PublicApis", string.Join("|", (apis ?? new List<Api>()).Select(a => a.Name + "=" + a.Endpoint)));

        public static DateTime? ReadLastJobPostedAtUTC()
        {
            // The round-trip format written below and RoundtripKind keep the DateTime Kind;
            // missing or unparsable text gives null.
            return DateTime.TryParse(Read(Constants.RegValueNameLastJobPostedTime), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : (DateTime?)null;
        }

        public static void WriteLastJobPostedAtUTC(DateTime value) => Write(Constants.RegValueNameLastJobPostedTime, value.ToString("o", CultureInfo.InvariantCulture));
    }
}

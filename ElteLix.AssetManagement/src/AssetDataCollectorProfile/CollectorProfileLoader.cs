/*
 * Loads profile objects by XML deserialization from embedded resources, files under the profile
 * customization directory, raw XML strings and password-protected zip archives. Every XML string
 * ends up in LoadFromXml, which first tries to decrypt it with the shared key generator and
 * otherwise keeps the text as given, then deserializes it with XmlSerializer with no XmlResolver
 * set. The zip loaders read all .xml entries into memory before deserializing any of them. When
 * overrides are allowed, a file of the same name in the customization directory is tried before
 * the zipped copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using System.Reflection;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using ElteLix.AssetManagement.Library.Security;
    using ElteLix.AssetManagement.Configuration;
    using Ionic.Zip;

    static public class CollectorProfileLoader {
        static private KeyGenerator keyGenerator = KeyGenerator.SharedKeyGenerator();

        /// <summary>
        /// Any exception thrown by decryption is swallowed and the input comes back unchanged, so
        /// plain XML and encrypted payloads take the same path into deserialization.
        /// </summary>
        static private string DecryptProfileXml(string profileXml)
        {
            try {
                profileXml = AesCryptor.DecryptToString(profileXml, keyGenerator);
            } catch {
                /// Ignore if payload is not encrypted.
            }

            return profileXml;
        }

        public const string EmbeddedProfilesResourceName = 
            "ElteLix.AssetManagement.Resources.CollectorProfiles.zip";

        /// <summary>
        /// GetManifestResourceStream returns null when no resource of this name is embedded in the
        /// executing assembly.
        /// </summary>
        public static Stream GetDefaultProfilesStream() {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedProfilesResourceName);
        }

        public static IEnumerable<AssetDataCollectorProfile> LoadDefaultProfiles(bool allowFileOverrides = true)
        {
            // Disposing the stream on return is fine here, because LoadFromZipStream has already
            // read every entry into a fully built list.
            using (Stream stream = GetDefaultProfilesStream()) {
                return LoadFromZipStream<AssetDataCollectorProfile>(stream, allowFileOverrides);
            }
        }

        /// <summary>
        /// Pairs an entry's bare file name, without the folder path inside the zip, with its raw
        /// text; the name later serves as the override lookup key.
        /// </summary>
        private struct ZipProfileEntry
        {
            public string FileName;

            public string ProfileXml;
        }

        const string DefaultResourceNamespace = "ElteLix.AssetManagement.Resources";

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Reliability", "CA2000:Dispose objects before losing scope", 
            Justification="StringReader owned by XmlTextReader")]
        public static T LoadFromXmlResource<T>(string resourceName, string resourceNamespace = DefaultResourceNamespace)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            // For example, resourceName "a.xml" with the default namespace looks up
            // "ElteLix.AssetManagement.Resources.a.xml".
            var namespaceQualifiedResourceName =
                string.Format("{0}.{1}", resourceNamespace, resourceName);
            
            try {
                Logger.Log(
                    "[{0}] (LoadFromXmlResource) Attempting to load embedded XML '{1}'",
                    typeof(CollectorProfileLoader).Name, resourceName);
                using (Stream stream = currentAssembly.GetManifestResourceStream(namespaceQualifiedResourceName)) {
                    // A missing resource or one with blank text falls through to the error log and
                    // a default(T) result; only exceptions are rethrown.
                    if (stream != null) {
                        using (var reader = new StreamReader(stream)) {
                            string xml = reader.ReadToEnd();
                            if (!xml.IsNullOrWhiteSpace()) {
                                T instance = LoadFromXml<T>(xml);
                                
                                Logger.Log(
                                    "[{0}] (LoadFromXmlResource) Success: Loaded embedded XML '{1}'",
                                    typeof(CollectorProfileLoader).Name, resourceName);
                                
                                return instance;
                            }
                        }
                    }
                }
                
                Logger.LogError(
                    "[{0}] (LoadFromXmlResource) Failed: Could not find embedded XML '{1}' or it is blank",
                    typeof(CollectorProfileLoader).Name, resourceName);
            } catch (Exception ex) {
                Logger.LogError(
                    ex, 
                    "[{0}] (LoadFromXmlResource) Failed: Could not load embedded XML '{1}'",
                    typeof(CollectorProfileLoader).Name, resourceName);
                throw;
            }

            return default(T);
        }

        public static T LoadFromFile<T>(string fileName)
        {
            // Relative names are placed under ProfileCustomizationDirectory and keep their
            // subfolder, so "sub/a.xml" becomes that directory's sub/a.xml; rooted paths are used
            // as they are.
            if (!Path.IsPathRooted(fileName)) {
                fileName = Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory,
                    Path.Combine(
                        Path.GetDirectoryName(fileName),
                        Path.GetFileName(fileName)));
            }

            // A missing file yields default(T) with nothing logged, which the file-or-fallback
            // loaders below rely on when no override exists.
            if (File.Exists(fileName)) {
                Logger.Log(
                    "[{0}] (LoadFromFile) Attempting to load XML file '{1}'",
                    typeof(CollectorProfileLoader).Name, fileName);

                T instance = LoadFromXml<T>(File.ReadAllText(fileName));

                Logger.Log(
                    "[{0}] (LoadFromFile) Success: Loaded XML file '{1}'",
                    typeof(CollectorProfileLoader).Name, fileName);
                return instance;
            }

            return default(T);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Reliability", "CA2000:Dispose objects before losing scope", 
            Justification="StringReader owned by XmlTextReader")]
        public static T LoadFromXml<T>(string xml)
        {
            T instance = default(T);

            // Null or whitespace input skips decryption and deserialization and returns
            // default(T).
            if (!xml.IsNullOrWhiteSpace()) {
                xml = DecryptProfileXml(xml);
                
                // Disposing the XmlTextReader also disposes the StringReader it wraps.
                using (XmlReader xmlReader = new XmlTextReader(new StringReader(xml)) { XmlResolver = null }) {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    instance = (T)xmlSerializer.Deserialize(xmlReader);
                }
            }

            return instance;
        }

        public static T LoadFromFileOrResource<T>(string name, string resourceNamespace = DefaultResourceNamespace)
        {
            // The customization file is tried first; the embedded resource load is passed to
            // IfNull as the alternative when no file result is produced.
            return LoadFromFile<T>(name).IfNull(() => LoadFromXmlResource<T>(name, resourceNamespace));
        }

        public static T LoadFromFileOrXml<T>(string name, string xml)
        {
            return LoadFromFile<T>(name).IfNull(() => LoadFromXml<T>(xml));
        }

        /// <summary>
        /// Load Zipped set of profiles from the file and return a generic sequence of object instances 
        /// from the deserialized XML.
        /// </summary>
        public static IEnumerable<T> LoadFromZipFile<T>(string fileName, bool allowFileOverrides = true)
        {
            Logger.Log("[{0}] (LoadFromZipFile) Loading profiles from zip '{1}'...", 
                typeof(CollectorProfileLoader).Name, fileName);

            using (Stream stream = File.OpenRead(fileName)) {
                return LoadFromZipStream<T>(stream, allowFileOverrides);
            }
        }

        /// <summary>
        /// Load a Zipped set of profiles from the stream and return a generic sequence of object instances 
        /// from the deserialized XML.
        /// </summary>
        public static IEnumerable<T> LoadFromZipStream<T>(Stream zipStream, bool allowFileOverrides = true)
        {
            var zipProfileEntries = new List<ZipProfileEntry>();

            using (var zip = ZipFile.Read(zipStream)) {
                // The password has to be set before any entry is opened so that protected entries
                // can be read.
                zip.Password = KeyGenerator.SharedKey();
                foreach (var entry in zip.Entries) {
                    // Directory entries and non-.xml files are skipped; the extension check
                    // ignores case, so ".XML" entries are loaded too.
                    if (!entry.IsDirectory &&
                        string.Compare(Path.GetExtension(entry.FileName), ".xml", StringComparison.OrdinalIgnoreCase) == 0) {
                        // The StreamReader detects the text encoding from a byte order mark when
                        // one is present.
                        using (var reader = new StreamReader(entry.OpenReader(), true)) {
                            // Only the file name is kept, so entries with the same name in
                            // different zip folders look up the same override file.
                            zipProfileEntries.Add(new ZipProfileEntry {
                                FileName = Path.GetFileName(entry.FileName),
                                ProfileXml = reader.ReadToEnd()
                            });
                        }
                    }
                }
            }

            var profiles = new List<T>();

            // Deserialization runs after the zip has been disposed and works only on the in-memory
            // text.
            foreach (var entry in  zipProfileEntries) {
                try {
                    Logger.Log(
                        "[{0}] (LoadFromZipStream) Attempting to load embedded XML '{1}'",
                        typeof(CollectorProfileLoader).Name, entry.FileName);

                    // With overrides allowed, a file of the same name in the customization
                    // directory takes the place of the zipped XML.
                    T instance = allowFileOverrides ? 
                        LoadFromFileOrXml<T>(entry.FileName, entry.ProfileXml) : LoadFromXml<T>(entry.ProfileXml);

                    // A null instance, which occurs for instance when there is no override and the
                    // zipped XML is blank, is logged and left out of the result.
                    if (instance != null) {
                        Logger.Log(
                            "[{0}] (LoadFromZipStream) Success: Loaded embedded XML '{1}'",
                            typeof(CollectorProfileLoader).Name, entry.FileName);
                        profiles.Add(instance);
                    } else {
                        Logger.LogError(
                            "[{0}] (LoadFromZipStream) Failed loading profile '{1}'.",
                            typeof(CollectorProfileLoader).Name, entry.FileName);
                    }
                } catch (Exception ex) {
                    // Only the exception message is logged, and the loop moves on, so one broken
                    // profile does not stop the rest from loading.
                    Logger.LogError(
                        "[{0}] (LoadFromZipStream) Failed registering profile '{1}'. {2}",
                            typeof(CollectorProfileLoader).Name, entry.FileName, ex.Message);
                }
            }

            Logger.Log(
                "[{0}] (LoadFromZipStream) {1} profiles loaded from zip.",
                    typeof(CollectorProfileLoader).Name, profiles.Count);

            // The result holds only the profiles that deserialized, in the order of the entries in
            // the zip.
            return profiles;
        }
    }
}

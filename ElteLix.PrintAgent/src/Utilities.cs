/*
 * Static helpers for the print agent, most of which forward directly to the shared library's
 * Utilities class or to OsInterop. The code written out here is JSON handling with
 * DataContractJsonSerializer, both in memory and to and from files. Writing to a file encrypts by
 * default, and reading tries each stored format in turn.
 */
using System;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.IO.Compression;

namespace ElteLix.PrintAgent
{
    public static class Utilities
    {
        public static bool MacOS
        {
            get { return ElteLix.Library.Shared.Utilities.Utilities.MacOS; }
        }

        public static string GetMachineName()
        {
            var machineName = OsInterop.GetMachineName();
            return machineName;
        }

        public static string GetMacOsDomainName()
        {
            return OsInterop.GetMacOsDomainName();
        }

        /// <summary>
        /// Any exception from the instance check counts as not running.
        /// </summary>
        static public bool JobProcessorLongRunning
        {
            get
            {
                try
                {

                    if (BackgroundTaskRunner.Instance.IsRunning)
                        return true;
                    return false;
                }
                catch (Exception)
                {
                    // occurs when check is attempted and instance hasn't been set yet, meaning not running
                    return false;
                }
            }
        }

        public static String PathCombine(String path, params String[] paths)
        {
            return ElteLix.Library.Shared.Utilities.Utilities.PathCombine(path, paths);
        }

        /// <summary>
        /// An extension method; where Stream has its own instance CopyTo, the language picks that
        /// one first.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination)
        {
            ElteLix.Library.Shared.Utilities.Utilities.CopyTo(source, destination);
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return ElteLix.Library.Shared.Utilities.Utilities.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Writes into a memory stream, rewinds it and reads it back as UTF-8 text; disposing the
        /// reader also disposes the memory stream.
        /// </summary>
        public static string JsonSerialize<T>(T t)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream();
            using (var sr = new StreamReader(ms, Encoding.UTF8))
            {
                serializer.WriteObject(ms, t);
                ms.Position = 0;
                //Get the Json file content
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Expects UTF-8 JSON for a data-contract type T; malformed input throws from ReadObject.
        /// </summary>
        public static T JsonDeserialize<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var result = (T)serializer.ReadObject(ms);

                return result;
            }

        }

        /// <summary>
        /// File.Create truncates any existing file first. By default the content goes through
        /// SecurityUtil.MachineEncrypt, which hands the serializer a stream to write into; passing
        /// false writes plain JSON.
        /// </summary>
        public static void JsonWriteToFile<T>(string fullpath, T obj, bool saveEncrypted = true)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var fs = File.Create(fullpath))
            {
                if (saveEncrypted)
                {
                    string filename = Path.GetFileName(fullpath);
                    SecurityUtil.MachineEncrypt(fs, s => { serializer.WriteObject(s, obj); });
                    return;
                }

                serializer.WriteObject(fs, obj);
            }

        }

        /// <summary>
        /// Tries three formats in order: machine encryption, then the decryption keyed by the file
        /// name, then plain JSON. Failures of the first two are swallowed, so only an error from
        /// the plain read reaches the caller.
        /// </summary>
        public static T JsonReadFromFile<T>(string fullpath)
        {
            T result = default(T);
            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var fs = File.OpenRead(fullpath))
            {
                try
                {
                    string filename = Path.GetFileName(fullpath);
                    SecurityUtil.MachineDecrypt(fs, s => { result = (T)serializer.ReadObject(s); });
                    return result;
                }
                catch (Exception)
                {
                    // not in new format - must be in old format continue:
                }

                try
                {
                    // Rewinds because the first attempt may have read part of the stream.
                    fs.Position = 0;
                    string filename = Path.GetFileName(fullpath);
                    SecurityUtil.Decrypt(fs, filename, s => { result = (T)serializer.ReadObject(s); });
                    return result;
                }
                catch (Exception)
                {
                    // go through the remaining code, reading without encryption
                }
            }

            // Opens the file again for the plain read, because the earlier stream is closed when
            // its using block ends.
            using (var fs = File.OpenRead(fullpath))
            {
                fs.Position = 0;
                result = (T)serializer.ReadObject(fs);

                return result;
            }

        }


        internal static void StringWriteToFile(string fullpath, string text, Encoding encoding = null)
        {
            ElteLix.Library.Shared.Utilities.Utilities.StringWriteToFile(fullpath, text, encoding);
        }

        internal static string StringReadFromFile(string fullpath, Encoding encoding = null)
        {

            return ElteLix.Library.Shared.Utilities.Utilities.StringReadFromFile(fullpath, encoding);

        }

        public static Guid CreateGuid(string name)
        {
            return ElteLix.Library.Shared.Utilities.Utilities.CreateGuid(name);
        }

        /// <summary>
        /// Create a name-based UUIDs as specified in RFC 4122.
        /// RFC 4122: http://tools.ietf.org/html/rfc4122
        /// MD5/SHA1: http://en.wikipedia.org/wiki/MD5
        /// See http://stackoverflow.com/a/12514883/577298
        /// </summary>
        /// <param name="namespaceId">The ID of the namespace</param>
        /// <param name="name">The name</param>
        /// <returns>A UUID derived from the namespace and name</returns>
        private static Guid CreateGuid(Guid namespaceId, string name)
        {
            return ElteLix.Library.Shared.Utilities.Utilities.CreateGuid(namespaceId, name);
        }

        /// <summary>
        /// Ensures the folder (and sub-folders) exists
        /// </summary>
        /// <param name="folder">The folder path to ensure exists</param>
        /// <returns>True if the folder is created, false if it already existed</returns>
        public static bool EnsureFolderCreated(string folder)
        {
            return Library.Shared.Utilities.Utilities.EnsureFolderCreated(folder);
        }

        /// <summary>
        /// Restarts the agent's Windows service by that fixed service name through the health-check
        /// ServiceManager.
        /// </summary>
        public static void RestartService()
        {
            SolmeLio.HealthCheck.Providers.ServiceManager.RestartService("Evritro Print Agent Service");
        }
    }
}

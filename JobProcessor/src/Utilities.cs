/*
 * Shared helpers for platform checks, macOS command-line lookups, file and folder handling, JSON
 * persistence, name-derived GUIDs and restarting the agent's Windows service. The JSON and string
 * file helpers pair up through SecurityUtil. Writes go through MachineEncrypt by default, while
 * reads try machine-key decryption, then SecurityUtil.Decrypt with the file name, then plain
 * content, so files in any of those formats stay readable. The macOS lookups start a system tool,
 * wait up to five seconds and parse its output, logging failures rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    static public class Utilities
    {
        public static bool MacOS
        {
            get
            {
                var p = Environment.OSVersion.Platform;
                // Unix is included, so any platform reported as Unix also counts as macOS here.
                return (p == PlatformID.MacOSX) || (p == PlatformID.Unix) || (p == (PlatformID)128);
            }
        }

        public static string GetMachineName()
        {
            string machineName = Environment.MachineName;
            // The external lookup runs only on macOS and only when the runtime gave no name;
            // otherwise the runtime value is returned as is.
            if (MacOS && string.IsNullOrEmpty(machineName))
            {
                // On some macOS machines, Environment.MachineName gets empty while scutil still returns a value.

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = "/usr/sbin/scutil";
                processStartInfo.UseShellExecute = false;
                processStartInfo.Arguments = "--get LocalHostName";
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.CreateNoWindow = true;

                try
                {
                    using (var proc = Process.Start(processStartInfo))
                    {
                        // Waits at most 5000 ms; on a timeout the tool is killed and machineName
                        // keeps its empty value.
                        if (!proc.WaitForExit(5000))
                        {
                            Logger.LogError("[Utilities.GetMachineName] Timed out while getting machine name");
                            proc.Kill();
                        }
                        else if (proc.ExitCode == 0)
                        {
                            // Only the first output line is taken as the host name.
                            machineName = proc.StandardOutput.ReadLine();
                        }
                        else
                        {
                            Logger.LogError("[Utilities.GetMachineName] Could not get machine name. {0} - {1}", proc.ExitCode, proc.StandardError.ReadToEnd());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("[Utilities.GetMachineName] Could not get machine name {0}", ex.Message);
                }
            }
            // Can still be empty or null when the lookup timed out, failed or printed nothing.
            return machineName;
        }

        /// <summary>
        /// Unlike GetMachineName, this does not check MacOS first; where the tool does not exist,
        /// starting it throws, and the error is only logged.
        /// </summary>
        public static string GetMacOsDomainName()
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = "/usr/sbin/dsconfigad";
            processStartInfo.UseShellExecute = false;
            processStartInfo.Arguments = "-show";
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.CreateNoWindow = true;

            try
            {
                using (var proc = Process.Start(processStartInfo))
                {
                    if (!proc.WaitForExit(5000))
                    {
                        Logger.LogError("[Utilities.GetMacOsDomainName] Timed out while getting machine domain name");
                        proc.Kill();
                    }
                    else if (proc.ExitCode == 0)
                    {
                        string outputLine = proc.StandardOutput.ReadLine();
                        while (outputLine != null)
                        {
                            var tokens = outputLine.Split('=');

                            // Splitting on '=' must give exactly two parts, so "Active Directory
                            // Domain = ad.example" yields "ad.example" after trimming, while a
                            // line whose value holds another '=' is skipped.
                            if (tokens.Length == 2 && tokens[0].Trim() == "Active Directory Domain")
                            {
                                return tokens[1].Trim();
                            }

                            outputLine = proc.StandardOutput.ReadLine();
                        }
                    }
                    else
                    {
                        Logger.LogError("[Utilities.GetMacOsDomainName] Could not get machine domain name. {0} - {1}", proc.ExitCode, proc.StandardError.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utilities.GetMacOsDomainName] Could not get machine domain name {0}", ex.Message);
            }

            // An empty string, not null, means no domain was found or the lookup failed.
            return "";
        }

        public static bool JobProcessorLongRunning
        {
            // True on every platform that the MacOS property does not report as macOS.
            get { return !MacOS; }
        }

        /// <summary>
        /// Folds Path.Combine over the extra parts; with none, path comes back unchanged, and a
        /// later rooted part discards everything before it. Example: ("a", "b", "c") gives a\b\c on
        /// Windows.
        /// </summary>
        public static string PathCombine(string path, params string[] paths)
        {
            var fullpath = path;
            foreach (var item in paths)
            {
                fullpath = Path.Combine(fullpath, item);
            }
            return fullpath;
        }
        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0; both streams are left open and the
        /// destination is not flushed.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination)
        {
            byte[] buffer = new byte[16384];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
        public static void DeleteFileNoThrow(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    // Clears attributes such as read-only first, because File.Delete refuses a
                    // read-only file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utilities] (DeleteFileNoThrow) Ignore exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false, after logging, for any failure, including a missing folder or, with
        /// recursive set to false, a non-empty one.
        /// </summary>
        public static bool DeleteDirectoryNoThrow(string directoryName, bool recursive = true)
        {
            bool ok = false;

            try
            {
                Directory.Delete(directoryName, recursive);
                ok = true;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utilities] (DeleteDirectoryNoThrow) Ignore exception: " + ex.Message);
            }

            return ok;
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            // All is true on an empty sequence, so "" counts as whitespace, as do strings of only
            // spaces, tabs or newlines.
            return value == null || value.All(c => Char.IsWhiteSpace(c));
        }

        public static string JsonSerialize<T>(T t)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var stream = new MemoryStream();
            // The reader owns the memory stream and disposes it; Position is reset so that the
            // reader sees the JSON just written.
            using (var streamreader = new StreamReader(stream, Encoding.UTF8))
            {
                serializer.WriteObject(stream, t);
                stream.Position = 0;
                return streamreader.ReadToEnd();
            }
        }
        public static T JsonDeserialize<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            // The text is encoded as UTF-8 before parsing; a null json throws from GetBytes.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(stream);
            }
        }
        /// <summary>
        /// File.Create truncates any existing file first; with saveEncrypted false the JSON is
        /// written in plain form, which the last step of JsonReadFromFile reads.
        /// </summary>
        public static void JsonWriteToFile<T>(string fullpath, T obj, bool saveEncrypted = true)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var file = File.Create(fullpath))
            {
                // For 7.25, we started encrypting the config cache. We need to compensate when printagent is reverted to older version and also when
                // printagent 7.25 reads the cached configuration which was written by 7.24.

                if (saveEncrypted)
                {
                    SecurityUtil.MachineEncrypt(file, (s) => serializer.WriteObject(s, obj));
                }
                else
                {
                    // Compatible write which can be used by 7.24 at least
                    serializer.WriteObject(file, obj);
                }
            }
        }
        /// <summary>
        /// Tries three formats in turn on the same file. Failures of the first two are swallowed; a
        /// failure of the plain read, or a missing file at File.OpenRead, throws to the caller.
        /// </summary>
        public static T JsonReadFromFile<T>(string fullpath)
        {
            T ret = default(T);
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var file = File.OpenRead(fullpath))
            {
                // First we try the machine-key encryption of the latest version.
                // When we have to read a file encrypted with a previous version, we will get an exception coming from the decryption step.
                try
                {
                    SecurityUtil.MachineDecrypt(file, (s) => ret = (T)serializer.ReadObject(s));
                    return ret;
                }
                catch (System.Exception)
                {
                }

                try
                {
                    // Rewinds because the first attempt has already consumed part or all of the
                    // stream.
                    file.Position = 0;
                    // Provide a file_name with which 7.24 wrote the encrypted file
                    string file_name = Path.GetFileName(fullpath);
                    SecurityUtil.Decrypt(file, file_name, (s) => ret = (T)serializer.ReadObject(s));
                    return ret;
                }
                catch (System.Exception)
                {
                }
            }

            // Third try, case when we get an unencrypted file content, this can be: 7.24 and maybe earlier versions with cleartext
            using (var file = File.OpenRead(fullpath))
            {
                file.Position = 0;
                // Reads from a fresh handle because the first one was disposed at the end of the
                // block above; an exception here reaches the caller.
                ret = (T)serializer.ReadObject(file);
            }

            return ret;
        }

        /// <summary>
        /// This method writes a string encrypted with a machine key to a file on a given path.
        /// </summary>
        /// <param name="fullpath">Name of the file</param>
        /// <param name="text">The text that will be saved to file.</param>
        /// <param name="encoding">Encoding of the text. Default is UTF8</param>
        internal static void StringWriteToFile(string fullpath, string text, Encoding encoding = null)
        {
            // Always machine-encrypted; an existing file is truncated, and a null encoding falls
            // back to UTF-8.
            using (var file = File.Create(fullpath))
            {
                if (encoding == null)
                {
                    encoding = Encoding.UTF8;
                }
                byte[] plainBytes = encoding.GetBytes(text);
                SecurityUtil.MachineEncrypt(file, (cs) => { cs.Write(plainBytes, 0, plainBytes.Length); });
            }
        }

        // It can read text written encrypted with the machine key, the older file key, or as cleartext.
        internal static string StringReadFromFile(string fullpath, Encoding encoding = null)
        {
            string text = null;

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            // Each attempt opens the file anew, so no rewinding is needed between them; if all
            // three fail, the exception from the final plain read reaches the caller.
            try
            {
                using (var file = File.OpenRead(fullpath))
                {
                    SecurityUtil.MachineDecrypt(file, (cs) =>
                    {
                        using (StreamReader reader = new StreamReader(cs, encoding))
                        {
                            text = reader.ReadToEnd();
                        }
                    });
                }
                return text;
            }
            catch (System.Exception)
            {
            }

            // Fallback to old and global file key encryption, for compatibility
            try
            {
                string file_name = Path.GetFileName(fullpath);
                using (var file = File.OpenRead(fullpath))
                {
                    SecurityUtil.Decrypt(file, file_name, (cs) =>
                    {
                        using (StreamReader reader = new StreamReader(cs, encoding))
                        {
                            text = reader.ReadToEnd();
                        }
                    });
                }
                return text;
            }
            catch (System.Exception)
            {
            }

            // Final fallback - cleartext
            text = File.ReadAllText(fullpath);
            return text;
        }


        #region Guid stuff

        /// <summary>
        /// Upper-cases the name first, so names that differ only in letter case map to the same
        /// GUID; null counts as an empty name, and the same name always gives the same GUID.
        /// </summary>
        public static Guid CreateGuid(string name)
        {
            var namespaceId = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
            return CreateGuid(namespaceId, (name ?? "").ToUpperInvariant());
        }

        private static Guid CreateGuid(Guid namespaceId, string name)
        {
            // The hash input is the namespace GUID's bytes in reversed order followed by the UTF-8
            // name.
            var guidBytes = namespaceId.ToByteArray().Reverse().Concat(Encoding.UTF8.GetBytes(name ?? ""));

            byte[] nameBytes;
            using (var hashAlgo = SHA1.Create())
            {
                // SHA-1 yields 20 bytes; only the first 16 are kept for the GUID.
                nameBytes = hashAlgo.ComputeHash(guidBytes.ToArray()).Take(16).ToArray();
            }

            // Forces the high nibble of byte 6 to 5 and the top two bits of byte 8 to binary 10,
            // the version and variant pattern of name-based SHA-1 UUIDs. Example: 0xC7 at byte 6
            // becomes 0x57, and 0xC7 at byte 8 becomes 0x87.
            nameBytes[6] &= 0x0F;
            nameBytes[6] |= 0x50;
            nameBytes[8] &= 0x3F;
            nameBytes[8] |= 0x80;

            // The bytes are reversed again before the Guid is built, mirroring the reversal of the
            // namespace bytes above.
            return new Guid(nameBytes.Reverse().ToArray());
        }

        #endregion

        /// <summary>
        /// Will try to create the given folder if it does not exist.
        /// </summary>
        /// <return>Will return true if the folder already exists or it was 
        /// possible to create it and false on other situations </return>
        public static bool EnsureFolderCreated(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utilities] (EnsureFolderCreated) Failed checking/creating folder for '{0}' - {1}", folder, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        ///  Restarts the whole Print Agent service.
        /// </summary>
        public static void RestartService()
        {
            // We delay 20 seconds and then start the service. Meanwhile, we can finish our job being in operation and gracefully exit ourself.
            ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    Logger.Log("[Utilities.RestartService] Restarting the Print Agent service...");
                    Thread.Sleep(20000);

                    var p = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        FileName = "cmd.exe",
                        Arguments = $"/C net stop \"{Constants.PrintAgentServiceName}\" && net start \"{Constants.PrintAgentServiceName}\"",
                        LoadUserProfile = false,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    p.StartInfo = startInfo;
                    // Only a failure to start cmd.exe is logged; the net commands' results are not
                    // checked, and with && the start runs only if the stop succeeds.
                    p.Start();
                }
                catch (Exception ex)
                {
                    Logger.LogError("[Utilities.RestartService] Failed to restart the service. {0}", ex.Message);
                }
            });
        }
    }
}

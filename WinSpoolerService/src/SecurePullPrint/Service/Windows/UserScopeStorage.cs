/*
 * Each public operation logs, then passes a small file lambda to InvokeAsUser, which checks the
 * relative path, fills in a blank domain with the machine name, and runs the lambda through the
 * shared UsersElectronSupport while acting as the named user. The absolute file path is built
 * inside that callback from the ApplicationData folder plus GarnoDor, so it is resolved during the
 * user call. Results come back through a captured local, and a missing file is not treated as an
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Windows
{
    /// <summary>
    /// Reads, writes and deletes files under the named user's roaming AppData\GarnoDor folder by
    /// running the file operation while impersonating that user.
    /// </summary>
    class UserScopeStorage : IUserScopeStorage
    {
        private static readonly UsersElectronSupport _usersElectronSupport = new UsersElectronSupport();
        /// <summary>
        /// Held as a set so each character of a path can be looked up quickly.
        /// </summary>
        private static readonly HashSet<char> _invalidPathChars = new HashSet<char>(
            Path.GetInvalidPathChars());

        public static readonly string PathPrefix = "GarnoDor";

        public void Delete(string userName, string domainName, string path)
        {
            Logger.Log("[UserScopeStorage.Delete] {0}@{1} deleting {2}", userName, domainName, path);

            InvokeAsUser(userName, domainName, path,
                (targetFile) =>
                {
                    if (File.Exists(targetFile))
                    {
                        File.Delete(targetFile);
                    }

                    // The returned value is ignored; InvokeAsUser only needs some result type.
                    return true;
                }
            );

            Logger.LogVerbose("[UserScopeStorage.Delete] {0}@{1} {2} deleted.", userName, domainName, path);
        }

        public byte[] Read(string userName, string domainName, string path)
        {
            Logger.Log("[UserScopeStorage.Read] {0}@{1} reading {2}", userName, domainName, path);

            var data = InvokeAsUser(userName, domainName, path,
                (targetFile) =>
                {
                    if (File.Exists(targetFile))
                    {
                        return File.ReadAllBytes(targetFile);
                    }

                    // A missing file yields null, which the log below reports as 0 bytes.
                    return null;
                }
            );

            Logger.LogVerbose("[UserScopeStorage.Read] {0}@{1} {2} {3} bytes read.",
                userName, domainName, path, data?.Length ?? 0);

            return data;
        }

        public void Write(string userName, string domainName, string path, byte[] data)
        {
            Logger.Log("[UserScopeStorage.Write] {0}@{1} writing {2}", userName, domainName, path);

            InvokeAsUser(userName, domainName, path,
                (targetFile) =>
                {
                    // Creates any missing subfolders, e.g. for a path like jobs\a.dat.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    
                    // Null data writes an empty file instead of failing.
                    File.WriteAllBytes(targetFile, data ?? new byte[] { });

                    return true;
                }
            );

            Logger.LogVerbose("[UserScopeStorage.Write] {0}@{1} {2} {3} bytes written.",
                userName, domainName, path, data?.Length ?? 0);
        }

        private static T InvokeAsUser<T>(string userName, string domainName, string path, Func<string, T> fileOperation)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("'userName' cannot be empty."); }
            if (string.IsNullOrEmpty(path)) { throw new ArgumentException("'path' cannot be empty."); }
            // The path must stay relative under GarnoDor. ".." and characters that are invalid
            // in paths are rejected before anything is combined.
            if (path.Contains("..") || path.Contains("\n") || path.Any(c => _invalidPathChars.Contains(c)) || Path.IsPathRooted(path))
            {
                // Also reached for rooted paths, because Path.Combine would otherwise discard the
                // AppData and GarnoDor prefix and use the path as given.
                throw new ArgumentException("'path' contains invalid characters.");
            }

            // A given domain passes null, and a blank one passes true; e.g. domainName "" gives
            // allowFindOnline true and the machine name as the domain.
            var allowFindOnline = !string.IsNullOrWhiteSpace(domainName) ? null : (bool?)true;
            domainName = string.IsNullOrWhiteSpace(domainName) ? Environment.MachineName : domainName;

            // Stays default(T) if the callback never runs.
            T result = default(T);

            _usersElectronSupport.InvokeActionAsUser(userName, domainName, allowFindOnline,
                () =>
                {
                    // Example: path a\b.dat becomes the user's ApplicationData\GarnoDor\a\b.dat.
                    var targetFile = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData), PathPrefix, path);

                    result = fileOperation(targetFile);
                }
            );

            return result;
        }
    }
}

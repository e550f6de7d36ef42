using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using Mono.Unix;
using Mono.Unix.Native;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Mac
{
    /// <summary>
    /// Keeps per-user files under a hidden folder in the user's home directory, with every path
    /// resolved through GetTargetFile first.
    /// </summary>
    public class UserScopeStorage : IUserScopeStorage
    {
        private const string PathPrefix = ".GarnoDor";
        private static readonly HashSet<char> InvalidPathChars = new HashSet<char>(Path.GetInvalidPathChars());

        public void Delete(string userName, string domainName, string path)
        {
            Logger.Log($"[UserScopeStorage.Delete] {userName}@{domainName} deleting {path}");

            var targetFile = GetTargetFile(userName, domainName, path);
            // A missing file is not an error; the call just logs and returns.
            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }

            Logger.LogVerbose($"[UserScopeStorage.Delete] '{targetFile}' deleted.");
        }

        public byte[] Read(string userName, string domainName, string path)
        {
            Logger.Log($"[UserScopeStorage.Read] {userName}@{domainName} reading {path}");

            var targetFile = GetTargetFile(userName, domainName, path);
            // Stays null when the file is missing, so callers can tell that apart from an empty
            // file.
            byte[] data = null;

            if (File.Exists(targetFile))
            {
                data = File.ReadAllBytes(targetFile);
            }

            Logger.LogVerbose($"[UserScopeStorage.Read] '{targetFile}' {data?.Length ?? 0} bytes read.");

            return data;
        }

        public void Write(string userName, string domainName, string path, byte[] data)
        {
            Logger.Log($"[UserScopeStorage.Write] {userName}@{domainName} writing {path}");

            var targetFile = GetTargetFile(userName, domainName, path);
            var dir = Path.GetDirectoryName(targetFile);

            // Looked up before anything is created so the new folder and file can be given to the
            // user's uid and gid.
            var pw = Syscall.getpwnam(userName);

            // Links below the home folder are not followed, so the write stays inside it.
            if (HasSymlink(pw.pw_dir, targetFile))
            {
                throw new IOException($"'{targetFile}' passes through a symbolic link.");
            }

            if (!Directory.Exists(dir))
            {
                var created = new Stack<string>();
                for (var d = dir; !Directory.Exists(d); d = Path.GetDirectoryName(d))
                {
                    created.Push(d);
                }

                Directory.CreateDirectory(dir);

                // Only the folders created by this call are chowned; a folder that already exists
                // keeps its owner. A failed chown is logged and the write still goes ahead.
                foreach (var d in created)
                {
                    if (Syscall.lchown(d, pw.pw_uid, pw.pw_gid) != 0)
                    {
                        Errno errno = Stdlib.GetLastError();
                        Logger.Log($"[UserScopeStorage.Write] Failed to chown {d}: {errno}");
                    }
                }
            }

            File.WriteAllBytes(targetFile, data);

            // Runs on every write, so an existing file is handed to the user again. A failure is
            // logged, not thrown, and the data stays written.
            if (Syscall.lchown(targetFile, pw.pw_uid, pw.pw_gid) != 0)
            {
                Errno errno = Stdlib.GetLastError();
                Logger.Log($"[UserScopeStorage.Write] Failed to chown {targetFile}: {errno}");
            }

            Logger.LogVerbose($"[UserScopeStorage.Write] '{targetFile}' {data?.Length ?? 0} bytes written.");
        }

        /// <summary>
        /// Safely combines the user's app data directory with the given path, preventing
        /// directory traversal attacks.
        /// </summary>
        /// <param name="userName">Logged in user</param>
        /// <param name="domainName">Logged in user's domain</param>
        /// <param name="path">The target path.</param>
        /// <returns>The combined path, which is guaranteed to be contained with the user's app data directory.</returns>
        /// <exception cref="ArgumentException">Target path was not valid.</exception>
        private string GetTargetFile(string userName, string domainName, string path)
        {
            if (String.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException($"'{nameof(userName)}' cannot be empty.");
            }
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException($"'{nameof(path)}' cannot be empty.");
            }

            // If the path contains .. or the path contains any char invalid for file path, bail out.
            if (path.Contains("..") || path.Any(c => InvalidPathChars.Contains(c)))
            {
                throw new ArgumentException($"'{nameof(path)}' contains invalid character.");
            }

            // An absolute path would replace the user's directory when combined.
            if (Path.IsPathRooted(path))
            {
                throw new ArgumentException($"'{nameof(path)}' must be a relative path.");
            }

            // For a home of "/Users/u" and a path of "a/b.dat" this gives
            // "/Users/u/.GarnoDor/a/b.dat".
            return Path.Combine(
                GetUserAppDataFolder(userName, domainName),
                PathPrefix,
                path
            );
        }

        private static bool HasSymlink(string root, string target)
        {
            for (var p = target; p != null && p.Length > root.Length; p = Path.GetDirectoryName(p))
            {
                if (Syscall.lstat(p, out Stat st) == 0 && (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK)
                {
                    return true;
                }
            }
            return false;
        }

        private string GetUserAppDataFolder(string userName, string domainName)
        {
            // The home directory is taken from the user's passwd entry.
            var pw = Syscall.getpwnam(userName);
            return pw.pw_dir;
        }
    }
}

/*
 * Serves local requests over a Unix domain socket at a fixed path, one request per connection.
 * Start binds, opens up permissions and hands the socket to a pool-thread loop that accepts
 * clients and fires HandleRequestAsync for each without waiting. Each request learns the caller's
 * uid and gid from the kernel and reads a request-type line plus optional key=value lines. It then
 * dispatches to token, job-status, preview or session-ticket handlers backed by
 * ISecurePrintService and writes one newline-terminated reply before closing. _socket, swapped
 * with Interlocked, makes Start and Stop act once, and the static _shutdown flag tells the loop a
 * failure was expected.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SecurePullPrint.Service.Mac
{
    class DomainSocketServer
    {
        /// <summary>
        /// Supplies the token manager, notification server and offline print support that the
        /// handlers call into.
        /// </summary>
        private readonly ISecurePrintService _service;
        private const string _serverSocketPath = "/tmp/MacSpoolerService/server.socket";
        private Socket _socket;
        /// <summary>
        /// Static, so it is shared by every instance; Stop sets it and nothing here clears it.
        /// </summary>
        private static bool _shutdown;

        public DomainSocketServer(ISecurePrintService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public void Start()
        {
            // The socket is built first and then published with CompareExchange, so only the first
            // Start proceeds; a repeated or concurrent Start disposes its own socket and returns.
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

            if (Interlocked.CompareExchange(ref _socket, socket, null) != null)
            {
                socket.Dispose();
                return;
            }

            // Mode 0755 (owner rwx, group and others r-x) lets other users reach the socket
            // inside; it is applied only when the directory is newly created.
            var directory = Path.GetDirectoryName(_serverSocketPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                Mono.Unix.Native.Syscall.chmod(directory, Mono.Unix.Native.FilePermissions.S_IRWXU | Mono.Unix.Native.FilePermissions.S_IRGRP | Mono.Unix.Native.FilePermissions.S_IXGRP | Mono.Unix.Native.FilePermissions.S_IROTH | Mono.Unix.Native.FilePermissions.S_IXOTH);
            }

            // Removes a socket file left by an earlier run, since Bind fails on an existing path;
            // File.Delete does not throw when the file is absent.
            File.Delete(_serverSocketPath);

            socket.Bind(new Mono.Unix.UnixEndPoint(_serverSocketPath));

            // set permissions so any user's GarnoDor.exe can access this
            Mono.Unix.Native.Syscall.chmod(_serverSocketPath, Mono.Unix.Native.FilePermissions.S_IRUSR | Mono.Unix.Native.FilePermissions.S_IWUSR | Mono.Unix.Native.FilePermissions.S_IRGRP | Mono.Unix.Native.FilePermissions.S_IWGRP | Mono.Unix.Native.FilePermissions.S_IROTH | Mono.Unix.Native.FilePermissions.S_IWOTH);

            // Up to 5 pending connections may queue before Accept takes them.
            socket.Listen(5);
            Logger.Log("[DomainSocketServer.Start] SocketServer is listening on " + _serverSocketPath);
            // The accept loop runs on a pool thread so Start returns right away.
            ThreadPool.QueueUserWorkItem(ListenerThread, socket);
        }

        public void Stop()
        {
            // Swapping in null makes Stop idempotent: only the caller that gets the live socket
            // disposes it and removes the path.
            var socket = Interlocked.Exchange(ref _socket, null);

            if (socket != null)
            {
                // Set before Dispose so that the Accept failure this causes in ListenerThread is
                // not logged as an error.
                _shutdown = true;
                socket.Dispose();
                socket = null;
                File.Delete(_serverSocketPath);
                Logger.Log("[DomainSocketServer.Stop] SocketServer has stopped");
            }
        }

        private void ListenerThread(object state)
        {
            Socket socket = (Socket)state;
            while (true)
            {
                try
                {
                    // Accept blocks; HandleRequestAsync is async void and is not awaited, so the
                    // loop goes straight back to Accept.
                    var client = socket.Accept();
                    HandleRequestAsync(client);
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Raised once Stop has disposed the socket, which ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // An unexpected failure while still running is logged and shuts the server
                    // down, which also deletes the socket file.
                    if (!_shutdown)
                    {
                        Logger.LogError(ex, "[DomainSocketServer.ListenerThread] SocketServer will stop due to an exception.");
                        Stop();
                    }
                    break;
                }
            }
        }

        // int getpeereid(int socket, uid_t *euid, gid_t *egid);
        [DllImport("MonoPosixHelper", EntryPoint = "getpeereid")]
        public static extern int getpeereid(int socketFd, out int uid, out int gid);

        /// <summary>
        /// getpeereid is BSD/macOS only; where the C library has none (Linux), Mono.Posix reads the
        /// caller's ids from SO_PEERCRED (struct ucred: pid, uid, gid).
        /// </summary>
        private static int GetPeerId(Socket client, out int uid, out int gid)
        {
            try
            {
                // Returns 0 on success; HandleRequestAsync treats any other value as failure.
                return getpeereid(client.Handle.ToInt32(), out uid, out gid);
            }
            catch (EntryPointNotFoundException)
            {
                // pid fills bytes 0-3, so uid is read at offset 4 and gid at offset 8, in machine
                // byte order.
                var credentials = new byte[12];
                long length = credentials.Length;
                var result = Mono.Unix.Native.Syscall.getsockopt(client.Handle.ToInt32(), Mono.Unix.Native.UnixSocketProtocol.SOL_SOCKET, Mono.Unix.Native.UnixSocketOptionName.SO_PEERCRED, credentials, ref length);
                uid = BitConverter.ToInt32(credentials, 4);
                gid = BitConverter.ToInt32(credentials, 8);
                return result;
            }
        }

        private async void HandleRequestAsync(Socket client)
        {
            try
            {
                // Forces the rest onto a continuation so none of the request work runs inline on
                // the accept thread.
                await System.Threading.Tasks.Task.Yield();

                int uid, gid;
                // Throwing lands in the catch below: nothing is sent, but the connection is still
                // closed.
                if (GetPeerId(client, out uid, out gid) != 0)
                    throw new Exception("getpeereid failed.");

                // The caller's identity comes from the kernel-reported uid, not from anything the
                // client sends.
                var caller = Mono.Unix.Native.Syscall.getpwuid((uint)uid);
                var groupNameParts = Mono.Unix.Native.Syscall.getgrgid(caller.pw_gid)?.gr_name?.Split('\\');

                var userName = caller.pw_name;
                // A primary group named like "DOM\staff" gives domain "DOM"; a group without a
                // backslash, or none at all, falls back to the machine's short name.
                var userDomain = groupNameParts != null && groupNameParts.Length > 1 ? groupNameParts[0] : Environment.MachineName.Split('.')[0];

                string response = null;

                // The false argument leaves the socket open when the stream and reader are
                // disposed, because client.Send needs it afterwards.
                using (var stream = new NetworkStream(client, false))
                using (var reader = new StreamReader(stream))
                {
                    // The type line keeps its trailing colon; end of stream yields null, which
                    // falls to default.
                    var requestType = reader.ReadLine();
                    IDictionary<string, string> args;
                    switch (requestType)
                    {
                        case "GetUserToken:":
                            // Arguments:
                            // user: the user to generate the token for
                            // force: bool - force the token to be generated even if the current token is valid
                            args = ParseArguments(reader);
                            // uid 0 may ask for any user; anyone else only for their own exact
                            // name. A missing "user" or "force" key throws KeyNotFoundException,
                            // so no reply is sent.
                            response = uid != 0 && !string.Equals(userName, args["user"], StringComparison.Ordinal)
                                ? "error access denied\n"
                                : await HandlerGetUserTokenAsync(userName, args["user"], args["force"] == "true");
                            break;

                        case "NotifyJobStatus:":
                            // Arguments:
                            // status: the job status: Success or Failed
                            // user: the user for which it is notified
                            // jobName: the job name
                            args = ParseArguments(reader);
                            response = uid != 0 && !string.Equals(userName, args["user"], StringComparison.Ordinal)
                                ? "error access denied\n"
                                : HandleNotifyJobStatus(args["status"], args["user"], args["jobName"]);
                            break;

                        case "PreviewCloudIppJob:":
                            // Arguments:
                            // jobId
                            // user
                            // jobName
                            // jobFile
                            // printerName
                            Logger.Log("[DomainSocketServer.HandleRequestAsync] Handling PreviewCloudIppJob...");
                            args = ParseArguments(reader);
                            // TryGetValue turns a missing user into null, which matches no caller
                            // name, so only root passes without one.
                            response = uid != 0 && !string.Equals(userName, args.TryGetValue("user", out var previewUser) ? previewUser : null, StringComparison.Ordinal)
                                ? "error access denied\n"
                                : HandlePreviewCloudIppJob(args);
                            Logger.Log("[DomainSocketServer.HandleRequestAsync] Return Response:" + response);
                            break;

                        case "GetSessionTicket:":
                            // Takes no arguments; domain and name both come from the
                            // kernel-derived identity.
                            response = GetSessionTicket(userDomain, userName);
                            break;

                        // Any other type line, including an empty or missing one, is answered with
                        // a session ticket.
                        default: // for backwards compatibility
                            response = GetSessionTicket(userDomain, userName);
                            break;
                    }
                }

                // Guarantees one trailing newline; a null response becomes "\n", because
                // concatenating null yields the empty string.
                if (response == null || !response.EndsWith("\n", StringComparison.Ordinal))
                    response += "\n";

                client.Send(Encoding.UTF8.GetBytes(response));
            }
            catch (Exception ex)
            {
                Logger.LogError("[DomainSocketServer.HandleRequestAsync] Exception: " + ex.Message);
            }

            try
            {
                // Half-closing the send side signals the end of the reply; failures there are
                // ignored and the socket is always disposed.
                client.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
            finally
            {
                client.Dispose();
            }
        }

        private string GetSessionTicket(string userDomain, string userName)
        {
            Logger.Log("[DomainSocketServer.SendSessionTicket] " + userDomain + "\\" + userName + " requests a session ticket.");
            var principal = SppSessionPrincipal.CachePrincipal(userName, userDomain);
            return principal.ToAuthorization();
        }

        private async System.Threading.Tasks.Task<string> HandlerGetUserTokenAsync(string caller, string user, bool force)
        {
            Logger.Log($"[DomainSocketServer.HandlerGetUserTokenAsync] {caller} requests a user token for user '{user}', force '{force}'");

            // A user whose group has no backslash gets a null domain, is flagged local and is
            // given the machine's short name.
            var domain = GetUserDomain(user);
            var local = string.IsNullOrEmpty(domain);

            var usr = UserFactory.UserFrom(user, domain ?? Environment.MachineName.Split('.').FirstOrDefault(), local);
            var userTokenManager = _service.UserTokenManager;
            try
            {
                // Failures become an "error <message>" reply instead of propagating.
                var accessToken = await userTokenManager.GetUserAccessTokenAsync(usr, force);
                return "access_token " + accessToken + "\n";
            }
            catch (Exception ex)
            {
                Logger.Log("[DomainSocketServer.HandlerGetUserTokenAsync] Exception " + ex.Message);
                return "error " + ex.Message + "\n";
            }
        }

        private string HandleNotifyJobStatus(string status, string user, string jobName)
        {
            Logger.Log("[DomainSocketServer.HandleNotifyJobStatus] user=" + user + ", status=" + status + ".");

            var domain = GetUserDomain(user) ?? Environment.MachineName.Split('.').FirstOrDefault();
            var notificationServer = _service.NotificationServer;
            // Only the exact, case-sensitive "Success" counts; anything else, such as "success",
            // is reported as an upload failure.
            if (string.Equals(status, "Success", StringComparison.Ordinal))
                notificationServer.NotifyJobReadyToRelease(user, domain, jobName);
            else
                notificationServer.NotifyJobUploadFailed(user, domain, jobName);

            return "accepted\n";
        }

        private string HandlePreviewCloudIppJob(IDictionary<string, string> args)
        {
            args.TryGetValue("jobId", out var jobId);
            args.TryGetValue("user", out var user);
            args.TryGetValue("jobName", out var jobName);
            args.TryGetValue("jobFile", out var jobFile);
            args.TryGetValue("printerName", out var printerName);

            // jobName is optional; a missing one is passed on as null.
            if (string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(jobFile) || string.IsNullOrEmpty(printerName))
                throw new ArgumentException("jobId, user, jobFile, printerName arguments are needed.");

            // The key is matched case-sensitively. A value like "urn:uuid:<guid>" keeps only the
            // part after its last colon, and an unparsable result falls back to jobId.
            if (args.TryGetValue("JobUuid", out var jobUuid))
            {
                jobUuid = jobUuid.Split(":".ToCharArray()).LastOrDefault();
                if (Guid.TryParse(jobUuid, out Guid _))
                    Logger.Log($"[DomainSocketServer.HandlePreviewCloudIppJob] Use jobUuid {jobUuid} for job {jobId}");
                else
                    jobUuid = null;
            }

            var userDomain = GetUserDomain(user) ?? Environment.MachineName.Split('.').FirstOrDefault();
            Logger.Log($"[DomainSocketServer.HandlePreviewCloudIppJob] Call OfflinePrintSupport.BackupCloudIppJob.");
            var queueId = _service.OfflinePrintSupport.BackupCloudIppJob(jobUuid ?? jobId, user, userDomain, jobName, jobFile, printerName, true, args);
            // A returned queue id yields "offline <id>"; null yields "continue".
            return queueId.HasValue ? $"offline {queueId}\n" : "continue\n";
        }

        private string GetUserDomain(string user)
        {
            // Quotes are stripped and trailing backslashes trimmed before the name is quoted; a
            // null user passes no name, so id reports the process's own group.
            var arguments = "-n -g " + (user == null ? "" : "\"" + user.Replace("\"", "").TrimEnd('\\') + "\"");
            var result = ElteLix.PrintAgent.MacHelper.ExecuteCmd("/usr/bin/id", arguments, 2000);
            // The output "DOM\staff" gives "DOM"; output without a backslash gives null, which
            // callers treat as a local user.
            return !result.StdOut.Contains('\\') ? null : result.StdOut.Split('\\')[0];
        }

        private IDictionary<string, string> ParseArguments(StreamReader reader)
        {
            var args = new Dictionary<string, string>();
            while (true)
            {
                // Reading stops at the first empty line or at end of stream, where ReadLine
                // returns null.
                var line = reader.ReadLine();
                if (string.IsNullOrEmpty(line))
                    break;

                // Only the first '=' splits, so "a=b=c" stores "b=c" under "a"; a line without '='
                // stores null; a repeated key keeps its last value.
                var parts = line.Split(new[] { '=' }, 2);
                args[parts[0]] = parts.Length == 2 ? parts[1] : null;
            }

            return args;
        }
    }
}

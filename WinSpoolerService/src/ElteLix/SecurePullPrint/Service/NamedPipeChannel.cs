using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Local pipe server that answers one request line per connection, with up to
    /// MaxNumberOfServerInstances listeners running at once.
    /// </summary>
    sealed class NamedPipeChannel : IDisposable
    {
        /// <summary>
        /// This must match the instance count passed to every NamedPipeServerStream. Creating more
        /// than this many instances with the same pipe name fails.
        /// </summary>
        private const int MaxNumberOfServerInstances = 4;

        private readonly ISecurePrintService _securePrintService;
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// The PipeSecurity object that defines which users can access the pipe.
        /// </summary>
        static readonly PipeSecurity pipeSecurity = new PipeSecurity();

        private const string DefaultPipeName = "SppSessionTicketGrantingPipe";

        /// <summary>
        /// The name of the pipe.
        /// </summary>
        public static string PipeName = DefaultPipeName;

        // The constructor for the static pipeSecuirty object.
        static NamedPipeChannel()
        {
            // Everyone gets read and write access, so any local user can connect. Per-user checks
            // are done afterwards using the caller's impersonated identity.
            pipeSecurity = new PipeSecurity();

            // Allow the Everyone principal to read from and write to the pipe.
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            pipeSecurity.AddAccessRule(new PipeAccessRule(everyoneSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // Allow the current owner full control over the pipe. In the event the code
            // is running under localsystem this adds localsystem permission so it can still connect
            // to its own pipe (Windows only: Mono has no WindowsIdentity.Owner).
            if (!ElteLix.PrintAgent.Utilities.MacOS)
                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(WindowsIdentity.GetCurrent().Owner,
                        PipeAccessRights.FullControl, AccessControlType.Allow));
        }

        public NamedPipeChannel(ISecurePrintService securePrintService)
        {
            _securePrintService = securePrintService ?? throw new ArgumentNullException("securePrintService");

            Logger.Log("[NamedPipeChannel.ctor] Constructed with {0} pipe-server-instances ", MaxNumberOfServerInstances);
        }

        /// <summary>
        /// Each iteration serves one client. Errors are logged and followed by a 1s delay, so a
        /// failure that keeps repeating does not spin the loop.
        /// </summary>
        private async Task ServerRoutineAsync(int instanceId)
        {
            // Keep spinning up the pipe server listener (it dies after each conversation).
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await ListenerRoutineAsync(instanceId);
                }
                catch (Exception ex)
                {
                    Logger.Log("[NamedPipeChannel.ServerRoutineAsync] Server instance-{0} handled exception: {1}",
                        instanceId, ex.Message);

                    // to prevent flooding events and log entries, wait for sometime before retrying the listener again.
                    await Task.Delay(1000);
                }
            }
        }

        private async Task ListenerRoutineAsync(int instanceId)
        {
            // Create a new pipe each time we have an incoming connection. Unfortunately the named
            // pipe will be left dead after the single conversation is finished: The documetation is
            // lying in one respect: each instance in the pipe's group of 'n' pipes is in the state
            // 'pipe-per-conversation'. Each pipe client may connect to each pipe instance once only.
            // It's fine that we're here looping continuously.
            var serverStream = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                MaxNumberOfServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous,
                256, 256, pipeSecurity);

            using (serverStream)
            using (var reader = new StreamReader(serverStream))
            using (var writer = new StreamWriter(serverStream))
            {
                // Cancelling the token throws here, which ends the outer loop on Stop.
                await serverStream.WaitForConnectionAsync(cts.Token);

                // serve one-request
                var pipeCommand = await reader.ReadLineAsync();

                // GetCustomerId reads no argument block, so parsedArgs is still null when it
                // reaches its handler.
                IDictionary<string, string> parsedArgs = null;
                string response = null;

                // Impersonate the caller security token (the user logged in to the desktop environment).
                GetCallingClient(serverStream, out var callerUsername, out var callerUserDomainName);

                Logger.Log("[NamedPipeChannel.ListenerRoutineAsync] Server instance-{0} serving '{1}' "
                           + "request for user {2}", instanceId, pipeCommand, callerUsername);

                // Every command is the first line including its trailing colon. Any unrecognised
                // command, including GetSessionTicket:, falls through to issuing a session ticket
                // for the caller.
                switch (pipeCommand)
                {
                    // Which local URI did the service pick, and is listening on?
                    case "GetLocalServiceUri:":
                        response = "base_uri " + _securePrintService.LocalServiceBaseUri;
                        break;

                    // Get the MPS access-token on behalf of the user.
                    case "GetUserToken:":
                        parsedArgs = await ParseArgumentsAsync(reader);
                        response = await HandlerGetUserTokenAsync(parsedArgs, callerUsername, callerUserDomainName);
                        break;

                    // Notify the user whether the job upload succeeded.
                    case "NotifyJobStatus:":
                        parsedArgs = await ParseArgumentsAsync(reader);
                        response = HandleNotifyJobStatus(parsedArgs, callerUsername);
                        break;

                    //currently used by the Secure Delivery service.
                    case "GetCustomerId:":
                        response = HandleGetCustomerId(parsedArgs, callerUsername);
                        break;

                    default:
                        response = SppSessionPrincipal.CachePrincipal(callerUsername, callerUserDomainName).ToAuthorization();
                        break;
                }

                await writer.WriteAsync(response + "\n");
                await writer.FlushAsync();

                // Waits until the client has read the reply before the stream is disposed.
                // Otherwise the reply could be lost when the pipe closes.
                serverStream.WaitForPipeDrain();
                return;
            }
        }

        /// <summary>
        /// Reads the caller's account by impersonating the pipe client. This requires the client to
        /// connect allowing at least impersonation.
        /// </summary>
        private void GetCallingClient(NamedPipeServerStream serverStream, out string userName, out string userDomainName)
        {
            string userNameLocal = null;
            string userDomainNameLocal = null;

            serverStream.RunAsClient(() =>
            {
                // 'Environment.UserName' function implementation will return the user token
                // currently *in the process's* thread impersonation token.
                userNameLocal = Environment.UserName;

                // 'Environment.UserDomainName' implementation will return the machine name
                // for local users.
                userDomainNameLocal = Environment.UserDomainName;
            });

            userName = userNameLocal;
            userDomainName = userDomainNameLocal;
        }

        /// <summary>
        /// Reads key=value lines until a blank line or the end of the stream. Only the first '='
        /// splits, so "a=b=c" gives a -&gt; "b=c". A line without '=' maps to null, and a repeated
        /// key keeps its last value.
        /// </summary>
        private async Task<IDictionary<string, string>> ParseArgumentsAsync(StreamReader reader)
        {
            var args = new Dictionary<string, string>();

            while (true)
            {
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrEmpty(line))
                {
                    break;
                }

                var pair = line.Split(new[] { '=' }, 2);
                args[pair[0]] = (pair.Length == 2) ? pair[1] : null;
            }

            return args;
        }

        private async Task<string> HandlerGetUserTokenAsync(IDictionary<string, string> args, string callerName, string callerDomain)
        {
            if (!args.TryGetValue("user", out var user)) { throw new InvalidOperationException("'user' parameter is required."); }
            if (!args.TryGetValue("domain", out var domain)) { domain = IPGlobalProperties.GetIPGlobalProperties().DomainName; }

            // A local caller, other than SYSTEM, gets its own local user's token, whatever domain it names.
            if (string.Equals(callerDomain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) && !string.Equals(@"SYSTEM", callerName, StringComparison.OrdinalIgnoreCase)) { domain = null; }

            // A caller may request a token only for its own user name, except SYSTEM, which may
            // request one for any user.
            if (!string.Equals(user, callerName, StringComparison.OrdinalIgnoreCase) && !string.Equals(@"SYSTEM", callerName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("'user' not trusted.");
            }
            if (_securePrintService.UserTokenManager  == null) { throw new InvalidOperationException("service not ready."); }

            ValidateUser(user, callerName);

            // An empty domain, such as a machine not joined to a domain, enables the online lookup
            // and falls back to the machine name.
            var allowFindOnline = string.IsNullOrEmpty(domain);

            var userKey = UserFactory.UserFrom(user, string.IsNullOrEmpty(domain) ? Environment.MachineName : domain, allowFindOnline);

            try
            {
                var accessToken = await _securePrintService.UserTokenManager.GetUserAccessTokenAsync(userKey);

                return "access_token " + accessToken;
            }
            catch (Exception ex)
            {
                // Exception text is cut to 200 characters plus "..." before it is written into the
                // one-line reply.
                var shortenedException = ex.Message.Length > 200 ?
                    ex.Message.Substring(0, 200) + "..." : ex.Message;

                return "error " + shortenedException;
            }
        }

        private string HandleNotifyJobStatus(IDictionary<string, string> args, string callerName)
        {
            if (!args.TryGetValue("user", out var user)) { throw new InvalidOperationException("'user' parameter is required."); }
            if (!args.TryGetValue("domain", out var domain)) { domain = IPGlobalProperties.GetIPGlobalProperties().DomainName; }

            if (!args.TryGetValue("status", out var status)) { throw new InvalidOperationException("'status' parameter is required."); }
            if (!args.TryGetValue("jobName", out var jobName)) { throw new InvalidOperationException("'jobName' parameter is required."); }

            if (_securePrintService.NotificationServer == null) { throw new InvalidOperationException("service not ready."); }

            ValidateUser(user, callerName);

            // An empty domain from IPGlobalProperties becomes the machine name. Any status other
            // than exactly "Success" counts as a failure.
            domain = string.IsNullOrEmpty(domain) ? Environment.MachineName : domain;
            var notif = _securePrintService.NotificationServer;
            if (string.Equals(status, "Success", StringComparison.Ordinal))
            {
                notif.NotifyJobReadyToRelease(user, domain, jobName);
            }
            else
            {
                notif.NotifyJobUploadFailed(user, domain, jobName);
            }

            return "accepted";
        }

        private string HandleGetCustomerId(IDictionary<string, string> args, string callerName)
        {
            if (_securePrintService.Identity == null) { throw new InvalidOperationException("service not ready."); }

            return "customer_id " + _securePrintService.Identity.CustomerId;
        }

        private void ValidateUser(string user, string callerUsername)
        {
            if (!string.Equals(user, callerUsername, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(@"SYSTEM", callerUsername, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("'user' not trusted.");
            }
        }

        public void Start()
        {
            for (var i = 0; i < MaxNumberOfServerInstances; i++)
            {
                // The tasks are deliberately not awaited. Each one runs until Stop cancels it.
                var ignored = ServerRoutineAsync(i);
            }
        }

        public void Stop()
        {
            cts.Cancel();
        }

        /// <summary>
        /// Only cancels the listeners. The token source itself is never disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
            }
            catch
            {
                // Don't care.
            }
        }

        /// <summary>
        /// Client side of the session-ticket request. It prints the single reply line to stdout and
        /// returns 0, or prints the error and returns -1. /pipename: overrides the default pipe
        /// name.
        /// </summary>
        public static int HandleSessionTicketRequest(string[] args)
        {
            string pipeName = args.Where(arg => arg.StartsWith("/pipename:"))
                .FirstOrDefault()?.Substring("/pipename:".Length) ?? PipeName;

            try
            {
                // Impersonation level lets the server identify this user through RunAsClient.
                using (var namedPipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation))
                using (var streamReader = new StreamReader(namedPipeClient))
                {
                    // The trailing blank line ends the argument block in the format the server
                    // expects.
                    var request = System.Text.Encoding.UTF8.GetBytes("GetSessionTicket:\n\n");

                    // Gives up after 1 second if every server instance is busy.
                    namedPipeClient.Connect(1000);
                    namedPipeClient.Write(request, 0, request.Length);

                    Console.WriteLine(streamReader.ReadLine());
                }
            }
            catch (Exception ex)
            {
                ex = (ex as AggregateException)?.InnerException ?? ex;

                Console.Error.WriteLine(ex.Message);

                return -1;
            }

            return 0;
        }
    }
}

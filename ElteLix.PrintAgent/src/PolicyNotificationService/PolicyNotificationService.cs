/*
 * Lets a caller thread show a job notification to the user through a separate UI process and block
 * until a reply arrives. SendNotification stores a JobNotification in a concurrent dictionary
 * keyed by job id, user and domain, launches the UI executable with those values as arguments, and
 * waits on the notification's AutoResetEvent. The UI reads the pending notification through
 * GetNotificationDetails or GetAuthenticationDetails and answers through SetNotificationResponse
 * or SetAuthenticationResponse, which remove the entry and signal the event. A newer notification
 * for the same key cancels the older one, whose caller then wakes without running its result
 * callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ElteLix.PrintAgent.Logging;
using SecurePullPrint.Service;
using Newtonsoft.Json.Linq;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using System.Threading;
using System.ServiceProcess;
using System.Xml.Linq;

namespace ElteLix.PrintAgent.PolicyNotificationService
{
    public partial class PolicyNotificationService : ElteLix.PrintAgent.Interop.IPolicyNotificationService, ElteLix.PrintAgent.Interop.IPolicyNotificationStore
    {
        /// <summary>
        /// User and domain are lowercased while JobId is kept as given, so under JobKeyComparer's
        /// ordinal checks user and domain match regardless of case but job ids must match exactly.
        /// User and domain must not be null, because ToLower is called on them.
        /// </summary>
        class Jobkey
        {
            public Jobkey(String jobId, String user, String domain)
            {
                JobId = jobId;
                User = user.ToLower();
                Domain = domain.ToLower();
            }

            /// <summary>
            /// Quotes a value for a Windows command line: backslashes before a quote are doubled
            /// and the quote is escaped, and trailing backslashes are doubled so they cannot escape
            /// the closing quote. For example, a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\".
            /// Null or empty input is returned unquoted.
            /// </summary>
            static private String EncodeParameterArgument(String original)
            {
                if (String.IsNullOrEmpty(original))
                    return original;
                var value = System.Text.RegularExpressions.Regex.Replace(original, @"(\\*)" + "\"", @"$1$1\" + "\"");
                return "\"" + System.Text.RegularExpressions.Regex.Replace(value, @"(\\+)$", @"$1$1") + "\"";
            }

            public String ExeArgs
            {
                get
                {
                    return String.Format("-jobId {0} -domain {1} -username {2}",
                        EncodeParameterArgument(JobId), EncodeParameterArgument(Domain), EncodeParameterArgument(User));
                }
            }

            public String JobId { get; private set; }
            public String User { get; private set; }
            public String Domain { get; private set; }
        }

        /// <summary>
        /// Equality checks all three fields ordinally. The hash adds the three field hashes and
        /// casts the sum to int, so equal keys always hash alike, and a key with user and domain
        /// swapped hashes the same but Equals still tells them apart.
        /// </summary>
        class JobKeyComparer : IEqualityComparer<Jobkey>
        {
            public JobKeyComparer()
                : base()
            {

            }

            public bool Equals(Jobkey x, Jobkey y)
            {
                return (String.CompareOrdinal(x.JobId, y.JobId) == 0) && (String.CompareOrdinal(x.User, y.User) == 0) && (String.CompareOrdinal(x.Domain, y.Domain) == 0);
            }

            public int GetHashCode(Jobkey obj)
            {
                return (int)(
                    JenkinsHash.ComputeHash(obj.JobId)
                    + JenkinsHash.ComputeHash(obj.User)
                    + JenkinsHash.ComputeHash(obj.Domain)
                    );
            }
        }

        /// <summary>
        /// Holds one pending request: the JSON object served to the UI, its text serialized once at
        /// construction for logging, the event the sending thread waits on, and the reply fields.
        /// </summary>
        class JobNotification
        {
            public JobNotification(JObject notification, System.Threading.AutoResetEvent completionStatus, bool cancel)
            {
                Notification = notification;
                NotificationJson = Newtonsoft.Json.JsonConvert.SerializeObject(notification);

                this.completionStatus = completionStatus;

                this.Cancelled = false;
            }

            /// <summary>
            /// Cancelled is set before signalling, so the thread woken by the event already sees
            /// the flag.
            /// </summary>
            public void Cancel()
            {
                Cancelled = true;
                completionStatus.Set();
            }

            public JObject Notification { get; private set; }
            public String NotificationJson { get; private set; }
            public AutoResetEvent completionStatus { get; private set; }
            public Boolean Cancelled { get; private set; }

            // used to keep the id and password until the response to the client is delivered
            public String UserSuppliedId { get; set; }
            public String Password { get; set; }
        }


        static PolicyNotificationService()
        {
            // initialize the static logger implementation
            Electron.Library.Windows.Logger.LogAction = (f, a) => Logger.LogVerbose(f, a ?? new object[0]);
            // Null argument arrays are replaced with empty ones before they reach Logger.
            Electron.Library.Windows.Logger.LogErrorAction = (f, a) => Logger.LogError(f, a ?? new object[0]);
            Electron.Library.Windows.Logger.LogExceptionAction = (ex, f, a) => Logger.LogError(ex, f, a ?? new object[0]);
        }

        public PolicyNotificationService()
        {

            users = new global::SecurePullPrint.Service.Windows.UsersElectronSupport();
            // The comparer applies Jobkey's matching rules, so at most one notification is pending
            // per job id, user and domain.
            notifications = new ConcurrentDictionary<Jobkey, JobNotification>(new JobKeyComparer());

        }

        public static readonly PolicyNotificationService Instance = new PolicyNotificationService();

        //GET USER NOTIFICATION POLICY
        public void SendPolicyNotification(String user, String domain, String jobId, String notificationXml, out Boolean cancel)
        {
            // Logging formatter Verbose = time in milliseconds since last entry
            Logger.LogVerbose("Send Policy Notification");
            Logger.LogVerbose($"SendPolicyNotification for user '{user}', domain '{domain}', jobId '{jobId}'");

            // Stays false when the callback is skipped because a newer notification for the same
            // key took over; it becomes true only when the reply itself cancelled the job.
            bool cancelled = false;

            SendNotification(user, domain, jobId, notificationXml, Globals.UserUiExe, jn =>
            {
                cancelled = jn.Cancelled;

                Logger.LogVerbose($"SendPolicyNotification for user '{user}', domain '{domain}', jobId '{jobId}' completed - cancel: '{cancelled}'");
            },
                // policy notifications timeout by default
                true);

            cancel = cancelled;
        }

        //GET SPP AUTH NOTIFICATION
        public void SendAuthenticationNotification(String user, String domain, String jobId, String notificationXml, out String userSuppliedId, out String password)
        {
            // Logging formatter Verbose = time in milliseconds since last entry
            Logger.LogVerbose("SendPolicyAuthenticationNotification");
            Logger.LogVerbose($"SendAuthenticationNotification for user '{user}', domain '{domain}', jobId '{jobId}'");

            // returned from the js client
            String tempUserId = null;
            String tempPassword = null;

            try
            {
                // Passing false means no timeout, so the call blocks until a response or a
                // cancellation signals the event.
                SendNotification(user, domain, jobId, notificationXml, Globals.PolicyUserUiExe, jn =>
                {
                    // Credentials are copied only from a reply that was not cancelled, so a
                    // cancelled request leaves both outputs null.
                    if (!jn.Cancelled)
                    {
                        tempUserId = jn.UserSuppliedId;
                        tempPassword = jn.Password;
                    }
                    Logger.LogVerbose($"SendPolicyAuthenticationNotification for user '{user}', domain '{domain}', jobId '{jobId}' completed - {(String.IsNullOrEmpty(jn.UserSuppliedId) ? "cancelled" : "completed")}");
                },
                false);
                userSuppliedId = tempUserId;
                password = tempPassword;
            }
            catch (Exception exception)
            {
                // On error we need to pass a response to allow the alternative auth process to carry on
                // for all other auth types (and left to the auth process on ee)
                if (xmlUseLocalDB(notificationXml) == true)
                {
                    // These are null unless the callback had already run before the exception.
                    userSuppliedId = tempUserId;
                    password = tempPassword;

                    Logger.LogError(exception, $"An error was caught sending the notification, the error from ee was '{userSuppliedId}'");
                } else {
                    throw exception;
                }
            }
        }

        /// <summary>
        /// If another thread adds the same key between TryRemove and TryAdd, TryAdd fails and the
        /// method returns without launching the UI or calling onSuccess. It throws when the UI
        /// process cannot be launched.
        /// </summary>
        void SendNotification(String user, String domain, String jobId, String notificationXml, String electronAppName, Action<JobNotification> onSuccess, bool hasTimeout)
        {

            using (AutoResetEvent completionStatus = new AutoResetEvent(false))
            {
                JObject policyNotification = GetJsonFromXml(notificationXml);
                // -1 means wait without limit; otherwise the value comes from httpTimeout, for
                // example 90000 ms when that element is absent.
                int purgeMillisecs = hasTimeout ? GetPurgeTimeoutMillsecs(notificationXml) : -1;

                var jobKey = new Jobkey(jobId, user, domain);
                var jn = new JobNotification(policyNotification, completionStatus, false);
                // Cancelling the old entry wakes the thread waiting on it; that thread then finds
                // this new entry under the key and skips its own callback.
                var removed = notifications.TryRemove(jobKey, out JobNotification oldJN);
                Logger.LogVerbose($"Response send attempt start for removed = {removed}");
                if (removed)
                    oldJN.Cancel();

                if (notifications.TryAdd(jobKey, jn) == true)
                {
                    if (LaunchNotification(jobKey, electronAppName))
                    {
                        // block this callers thread until policy notification response received - for async SPP POC, we need to block because we need to 
                        // implement a custom ws-security trust token IRST because sspauth username + password don't seem to be exchageable between
                        // Microsoft (for downlevel auth we don't have CTP for custom token) - process should be:
                        // 1. session ticket request/response
                        // 2. <- downlevel auth POC should exit out here
                        // 3. policy request-response / authentication request-responses
                        // 4. RST2STS req/response for clients ticket
                        // 5. Exchange for session ticket

                        if (purgeMillisecs == -1)
                        {
                            completionStatus.WaitOne();
                            Logger.LogVerbose($"Response received for WaitOne");
                        }
                        else
                        {
                            var response = completionStatus.WaitOne(purgeMillisecs);
                            Logger.LogVerbose($"Response received for WaitOne, response = {response}");

                            if (!response)
                            {
                                // When the timed wait expires the method still blocks. The
                                // thread-pool wait has no timeout (-1), so its callback sets
                                // timeoutAutoResetEvent only once completionStatus is signalled.
                                var timeoutAutoResetEvent = new AutoResetEvent(false);
                                ThreadPool.RegisterWaitForSingleObject
                                (
                                  completionStatus,
                                  (state, timeout) => { timeoutAutoResetEvent.Set(); },
                                  null,
                                  -1,
                                  false
                                );
                                timeoutAutoResetEvent.WaitOne();
                                Logger.LogVerbose($"Timeout received for WaitOne");
                            }
                        }

                        // An entry under this key is a newer notification that cancelled this one; it stays for its own response.
                        if (notifications.TryGetValue(jobKey, out JobNotification newerJN))
                        {
                            Logger.LogVerbose($"Response received but was Cancelled before processing");
                        }
                        else
                        {
                            // Reached when a reply removed the entry, whether it answered or
                            // cancelled, so jn.Cancelled tells the two cases apart.
                            onSuccess(jn);
                        }

                    }
                    else
                    {
                        // couldn't launch worker exe for some reason for notification - bail out
                        if (notifications.TryRemove(jobKey, out JobNotification removedNotification))
                        {
                            removedNotification.Cancel();
                        }
                        Logger.LogError($"Couldn't launch notification exe for the above reason - bailing out");
                        // This reaches the public caller; for authentication,
                        // SendAuthenticationNotification swallows it when xmlUseLocalDB returns
                        // true.
                        throw new Exception("Couldn't launch notification exe for unknown reason - see print agent logs - job will be cancelled");
                    }
                }
            }
        }

        public JObject GetNotificationDetails(String jobId, String user, String domain)
        {
            return GetNotificationImpl(jobId, user, domain);
        }

        public JObject GetAuthenticationDetails(String jobId, String user, String domain)
        {
            return GetNotificationImpl(jobId, user, domain);
        }

        /// <summary>
        /// Reads without removing, so the UI can fetch the same notification repeatedly until it
        /// replies. Returns null when nothing is pending for the key.
        /// </summary>
        private JObject GetNotificationImpl(String jobId, String user, String domain)
        {
            Logger.LogVerbose($"GetNotification jobId={jobId}, user={user}, domain={domain}");

            var jobKey = new Jobkey(jobId, user, domain);
            if (notifications.TryGetValue(jobKey, out JobNotification jobNotification))
                Logger.LogVerbose("Returning notification:\r\n" + jobNotification.NotificationJson);
            return jobNotification?.Notification;
        }

        /// <summary>
        /// The entry is removed before signalling, so the woken sender finds no entry and runs its
        /// callback. A reply for an unknown key, or a second reply, finds nothing to remove and is
        /// ignored.
        /// </summary>
        public void SetNotificationResponse(String jobId, String user, String domain, bool cancel)
        {
            Logger.LogVerbose($"SetNotificationResponse jobId={jobId}, user={user}, domain={domain}");

            var jobKey = new Jobkey(jobId, user, domain);
            var removed = notifications.TryRemove(jobKey, out JobNotification jobNotification);
            Logger.LogVerbose($"Response received start to verify removed = {removed}");
            if (removed)
            {
                if (cancel)
                    jobNotification.Cancel();
                else
                {
                    jobNotification.completionStatus.Set();
                }
            }
        }

        /// <summary>
        /// The credentials are stored before Set so the woken sender reads them; a reply for a key
        /// with no pending request is ignored.
        /// </summary>
        public void SetAuthenticationResponse(String jobId, String user, String domain, String userSuppliedId, String password)
        {
            Logger.LogVerbose($"SetAuthenticationResponse jobId={jobId}, user={user}, domain={domain}");

            var jobKey = new Jobkey(jobId, user, domain);
            //add field to cached response to be completed when ee app completes
            if (notifications.TryRemove(jobKey, out JobNotification jobNotification))
            {
                // here we have either arrived and the call will imediately end
                // or we need time to wait, if timeout has run out still return write the file, this should cause the prox call to timeout and client side job cancelling to begin
                jobNotification.UserSuppliedId = userSuppliedId;
                jobNotification.Password = password;
                jobNotification.completionStatus.Set();
            }
        }

        private bool LaunchNotification(Jobkey jobkey, String electronAppName)
        {
            Logger.LogVerbose($"LaunchNotification jobkey.ExeArgs={jobkey.ExeArgs}, electronApp={electronAppName}");

            // The arguments are the quoted job id, domain and user from ExeArgs; the result is
            // what UsersElectronSupport reports for the launch.
            return users.LaunchElectronForUserSession(electronAppName, jobkey.ExeArgs);
        }

        /// <summary>
        /// The root element must be named body; otherwise Element("body") is null and the call
        /// throws. A kiosk element set to false is added directly under body only when no element
        /// with local name kiosk exists at any depth. In the JSON, body stays the top-level
        /// property.
        /// </summary>
        private JObject GetJsonFromXml(String xml)
        {
            XDocument xmlDoc = XDocument.Parse(xml);

            // check if we have kiosk flag or else set it to false by default
            bool kioskNull = xmlDoc.Element("body").Descendants().Where(c => c.Name.LocalName == "kiosk").FirstOrDefault() == null;
            if (kioskNull)
            {
                xmlDoc.Element("body").SetElementValue("kiosk", false);
            }


            String json = Newtonsoft.Json.JsonConvert.SerializeXNode(xmlDoc);
            return JObject.Parse(json);
        }

        /// <summary>
        /// Requires body/plugin_property_group_list to exist. Adds 30 s to httpTimeout: a missing
        /// element counts as 60 and gives 90000 ms, and "120" gives 150000 ms, while an empty or
        /// non-numeric value gives 60000 ms without the extra 30 s. Values above 2147453 overflow
        /// the int product in the default unchecked context.
        /// </summary>
        private int GetPurgeTimeoutMillsecs(String xml)
        {
            XDocument xmlDoc = XDocument.Parse(xml);
            const string HttpTimeout = "httpTimeout";
            var timeOutSecsElement = xmlDoc
                .Element("body")
                .Element("plugin_property_group_list")
                .Descendants()
                .Where(x => x.Name.LocalName == HttpTimeout)
                .FirstOrDefault();
            var timeOutStr = timeOutSecsElement?.Value ?? "60";
            if (String.IsNullOrEmpty(timeOutStr)) return 1000 * 60;
            if (!Int32.TryParse(timeOutStr, out Int32 seconds))
            {
                Logger.Log("httpTimeout xml element value could not be resolved to an integer - '{0}'", timeOutStr);
                return 1000 * 60;
            }
            return 1000 * (seconds + 30); // changed this to be 30 seconds longer than what we're passed a value of
        }

        /// <summary>
        /// Shared by the blocked sending threads and the UI-facing getters and setters, which run
        /// on other threads, hence the concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<Jobkey, JobNotification> notifications;
        private global::SecurePullPrint.Service.Windows.UsersElectronSupport users;
        private static readonly TimeSpan DefaultUiTimeout = TimeSpan.FromMinutes(2);
    }
}

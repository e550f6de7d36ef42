/*
 * Keeps short-lived in-memory login sessions and serves them as IPrincipal objects. CachePrincipal
 * creates a session with a random GUID id and the current tick count, adds it to a shared queue
 * and returns it. ToAuthorization renders a session as "id:user:domain", and GetPrincipal later
 * finds the session that matches such a string, after first dropping sessions older than the
 * lifetime. Lookups do not refresh a session, so each one expires 60 seconds after it was created.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;

namespace ElteLix.SecurePullPrint.Service
{
    public class SppSessionPrincipal : IPrincipal
    {
        private const string SppSessionScheme = "X-Spp-Session";

        /// <summary>
        /// Lifetime in milliseconds, compared against differences of Environment.TickCount.
        /// </summary>
        private const int Ttl = 60000;

        private static ConcurrentQueue<SppSessionPrincipal> sessions = new ConcurrentQueue<SppSessionPrincipal>();

        public string SessionId { get; }

        public string Username { get; }

        public string Domain { get; }

        public int Timestamp { get; }

        private SppSessionPrincipal(string username, string domain)
        {
            SessionId = Guid.NewGuid().ToString();
            Username = username;
            Domain = domain;
            Timestamp = Environment.TickCount;
        }

        public static SppSessionPrincipal GetPrincipal(string authorization)
        {
            RemoveOutdatedSessions();

            string[] toks = authorization.Split(':');

            // For "abc:Bob:CORP", the id must equal "abc" exactly, while user and domain match
            // "bob" and "corp" with case ignored; fewer than three colon-separated parts returns
            // null, and any extra parts are ignored.
            return (toks is null || toks.Length < 3) is true
                ? null
                : sessions.FirstOrDefault(x => x.SessionId == toks[0] &&
                                               string.Equals(x.Username, toks[1], StringComparison.OrdinalIgnoreCase) &&
                                               string.Equals(x.Domain, toks[2], StringComparison.OrdinalIgnoreCase));
        }

        public static SppSessionPrincipal CachePrincipal(string username, string domain)
        {
            var sppSessionPrincipal = new SppSessionPrincipal(username, domain);

            sessions.Enqueue(sppSessionPrincipal);

            return sppSessionPrincipal;
        }

        public static string GetAuthenticateHeaderValue()
        {
            return $@"{SppSessionScheme} realm=""jalviTor Secure Pull Print Service"",null=""{Guid.NewGuid()}""";
        }

        public string ToAuthorization()
        {
            return $"{SessionId}:{Username}:{Domain}";
        }

        private static void RemoveOutdatedSessions()
        {
            int now = Environment.TickCount;

            // Sessions are queued in creation order, so the head is the oldest, and pruning stops
            // at the first session still within the lifetime. The lock stops concurrent callers
            // from pruning at the same time; enqueueing does not take it.
            lock (sessions)
            for (;;)
            {
                if (sessions.TryPeek(out SppSessionPrincipal peekValue) is false)
                {
                    break;
                }

                if ((now - peekValue.Timestamp) < Ttl)
                {
                    break;
                }

                sessions.TryDequeue(out _);
            }
        }

        IIdentity IPrincipal.Identity => new GenericIdentity(Username, SppSessionScheme);

        bool IPrincipal.IsInRole(string role)
        {
            // No role is ever granted to a session principal.
            return false;
        }
    }
}

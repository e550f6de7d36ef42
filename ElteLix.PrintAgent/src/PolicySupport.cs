// The members the policy service, policy notification and session-ticket pipe call: the other half of
// PolicyNotificationService, Globals' UI app names, JenkinsHash, the pipe helpers and auth scheme names of the
// secure-pull-print core.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Names of the Electron UI apps (folders beside the install folder) the policy notification starts.
    /// </summary>
    internal static class Globals
    {
        public const string UserUiExe = "UserUi";
        public const string PolicyUserUiExe = "PolicyUserUi";
    }

    /// <summary>
    /// Bob Jenkins' one-at-a-time hash of the UTF-16 code units of a string.
    /// </summary>
    internal static class JenkinsHash
    {
        public static uint ComputeHash(string value)
        {
            uint hash = 0;
            foreach (char c in value ?? string.Empty)
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }
    }

    internal static partial class CryptoExtensions
    {
        /// <summary>
        /// The UTF-8 text of the base64 value; for a header such as "Basic xyz" the value after the
        /// scheme. Null when it is no base64.
        /// </summary>
        public static string DecodeFromBase64(this string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Trim().Split(' ').Last()));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}

namespace ElteLix.PrintAgent.PolicyNotificationService
{
    public partial class PolicyNotificationService
    {
        /// <summary>
        /// True when the authentication notification says the user is checked against the local
        /// database (element "useLocalDB" anywhere in the XML).
        /// </summary>
        private static bool xmlUseLocalDB(string notificationXml)
        {
            try
            {
                var element = XDocument.Parse(notificationXml).Descendants()
                    .FirstOrDefault(e => string.Equals(e.Name.LocalName, "useLocalDB", StringComparison.OrdinalIgnoreCase));
                return element != null && bool.TryParse(element.Value.Trim(), out bool useLocalDb) && useLocalDb;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Authentication scheme names of the secure-pull-print service that the session-ticket answer names.
    /// </summary>
    internal static class Service
    {
        public const string JalvitorAuthenticationScheme = "Jalvitor";
        public const string SppSessionTicketScheme = "X-Spp-Session-Ticket";
    }
}

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Text over a pipe: UTF-8, one message per write.
    /// </summary>
    internal static class Utilities
    {
        public static bool SendDataToPipe(Stream pipe, string data, bool waitForDrain = true)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                return true;
            }
            catch (IOException ex)
            {
                Logger.LogError(ex, "Unable to write to the pipe.");
                return false;
            }
        }

        public static string ReceiveDataFromPipe(Stream pipe)
        {
            byte[] buffer = new byte[4096];
            int bytesRead = pipe.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, Math.Max(0, bytesRead)).TrimEnd('\0');
        }
    }
}

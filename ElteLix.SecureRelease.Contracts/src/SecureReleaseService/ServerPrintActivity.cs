/*
 * Data contract that names a server and its associated print groups; the shorter constructors
 * chain to the full one and pass a new empty list.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// The server print activity class.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class ServerPrintActivity : BaseDataContract
    {
        /// <summary>
        /// Uses an empty server name rather than null, together with an empty list.
        /// </summary>
        public ServerPrintActivity()
            : this(string.Empty, new List<string>())
        {
        }

        public ServerPrintActivity(string serverName)
            : this(serverName, new List<string>())
        {
        }

        public ServerPrintActivity(string serverName, IList<string> printGroups)
        {
            ServerName = serverName;
            // Stores the caller's list reference as given, without copying, so later changes made
            // through that reference show here; null is stored unchanged.
            PrintGroups = printGroups;
        }

        [DataMember(IsRequired = true)]
        public IList<string> PrintGroups { get; set; }

        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }
    }
}

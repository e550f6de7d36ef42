using System;
using System.IO;
using ElteLix.SecurePullPrint.Service;

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// A user as the cloud knows it: local accounts carry this machine's local user domain
    /// instead of the machine name, so they stay apart from other machines' local accounts.
    /// </summary>
    public class User
    {
        public string Name { get; set; }

        public string Domain { get; set; }

        public bool IsLocal { get; set; }

        /// <summary>
        /// "domain\name", lower case; the key under which the service stores what it knows about
        /// the user.
        /// </summary>
        public string Key => UserFactory.KeyOf(this.Domain, this.Name);

        public override string ToString() => this.Domain + "\\" + this.Name;
    }

    public static class UserFactory
    {
        /// <summary>
        /// A user of this machine's own domain (the machine name) is a local user. With
        /// allowFindOnline a local name that the Print Agent associated with a reported domain
        /// user (POST AssociateUser) is taken as that domain user.
        /// </summary>
        public static User UserFrom(string user, string domain, bool allowFindOnline)
        {
            if (string.IsNullOrEmpty(user)) throw new ArgumentException("'user' cannot be empty.");

            var isLocal = string.IsNullOrEmpty(domain) || string.Equals(domain, Environment.MachineName.Split('.')[0], StringComparison.OrdinalIgnoreCase);
            if (isLocal && allowFindOnline)
            {
                var association = (ServiceLocator.SecurePrintService as SecurePrintService)?.FindAssociation(domain ?? Environment.MachineName, user);
                if (association != null && association.IsLocalUser != true)
                {
                    return new User { Name = association.ReportedUserName, Domain = association.ReportedDomainName, IsLocal = false };
                }
            }

            return isLocal
                ? new User { Name = user, Domain = ServiceLocator.Users?.LocalUserDomain() ?? UserExtensions.MachineGuidLocalUserDomain(), IsLocal = true }
                : new User { Name = user, Domain = domain, IsLocal = false };
        }

        internal static string KeyOf(string domain, string name) => ((domain ?? "") + "\\" + (name ?? "")).ToLowerInvariant();
    }

    public static class UserExtensions
    {
        /// <summary>
        /// "mg:" and this machine's GUID: the agent's machine GUID when registered, else the
        /// operating system's.
        /// </summary>
        public static string MachineGuidLocalUserDomain()
        {
            var guid = ServiceLocator.Registry?.BlueprintMachineGuid;
            if (string.IsNullOrEmpty(guid))
            {
                guid = OsMachineGuid();
            }

            return "mg:" + (string.IsNullOrEmpty(guid) ? Environment.MachineName : guid).ToLowerInvariant();
        }

        private static string OsMachineGuid()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    {
                        return key?.GetValue("MachineGuid") as string;
                    }
                }

                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("[UserExtensions.MachineGuidLocalUserDomain] {0}", ex.Message);
                return null;
            }
        }
    }
}

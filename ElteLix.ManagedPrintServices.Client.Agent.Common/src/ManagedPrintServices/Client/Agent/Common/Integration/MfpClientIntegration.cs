using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using Microsoft.Win32;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Integration
{
    /// <summary>
    /// The install record of the MFP client (site service) beside the agent: HKLM
    /// <c>SOFTWARE\&lt;CompanyFolder&gt;\MfpClient</c> (32-bit view) with <c>ApplicationDataPath</c>,
    /// <c>Version</c> and <c>ServiceName</c>.
    /// </summary>
    public class MfpClientIntegrationBase
    {
        public MfpClientIntegrationBase()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey($@"SOFTWARE\{BrandingHelper.CompanyFolderName}\MfpClient"))
            {
                this.MfpApplicationDataPath = key?.GetValue("ApplicationDataPath") as string;
                this.Version = key?.GetValue("Version") as string;
                this.MfpServiceName = key?.GetValue("ServiceName") as string;
            }
        }

        public bool IsMfpClientInstalled => !string.IsNullOrEmpty(this.MfpApplicationDataPath);

        public string MfpApplicationDataPath { get; }

        public string Version { get; }

        public string MfpServiceName { get; }
    }

    /// <summary>
    /// Hands the agent's registration and communication settings to the MFP client: it reads
    /// <c>Registration.xml</c> and <c>Communication.xml</c> from its application data folder. A
    /// changed file means the MFP service must be restarted to take it.
    /// </summary>
    public sealed class MfpClientIntegration : MfpClientIntegrationBase
    {
        private string RegistrationFile => Path.Combine(this.MfpApplicationDataPath, "Registration.xml");

        private string CommunicationFile => Path.Combine(this.MfpApplicationDataPath, "Communication.xml");

        /// <summary>
        /// True when the MFP client already holds the customer keys.
        /// </summary>
        public bool MfpClientGotCustomerKey
        {
            get
            {
                try
                {
                    return this.IsMfpClientInstalled && File.Exists(this.RegistrationFile)
                        && !string.IsNullOrEmpty(Utility.LoadFromFile<MfpRegistration>(this.RegistrationFile, true).CustomerKeys?.SiteKey);
                }
                catch (Exception ex)
                {
                    Logger.LogError("[MfpClientIntegration] (MfpClientGotCustomerKey) {0}", ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Pushes the registration (with the customer keys and public APIs) and the communication
        /// settings when the MFP client is installed; <paramref name="restartRequested"/> tells whether
        /// anything changed.
        /// </summary>
        public void PushToMfpServiceIfInstalled(AgentRegistration registration, CommunicationConfiguration communication, out bool restartRequested)
        {
            restartRequested = false;
            if (!this.IsMfpClientInstalled || registration == null || !(registration.IsRegistered || registration.TryLoadRegistration()))
            {
                return;
            }

            var mfpRegistration = new MfpRegistration
            {
                AgentGuid = registration.AgentGuid,
                Username = registration.Username,
                Password = registration.Password,
                CustomerId = registration.CustomerId,
                CustomerName = registration.CustomerName,
                CustomerKeys = registration.CustomerKeys,
            };
            bool registrationChanged = WriteIfChanged(mfpRegistration, this.RegistrationFile, true);
            this.PushConfiguration(communication, registration.GetPublicApis(false), out bool configurationChanged);
            restartRequested = registrationChanged || configurationChanged;
        }

        /// <summary>
        /// Pushes the communication settings and public APIs; <paramref name="changed"/> tells whether they differ from what the client had.
        /// </summary>
        public void PushConfiguration(CommunicationConfiguration communication, IList<Api> apis, out bool changed)
        {
            changed = this.IsMfpClientInstalled && WriteIfChanged(
                new MfpCommunication { Communication = communication, Apis = apis?.ToArray() },
                this.CommunicationFile,
                false);
        }

        private static bool WriteIfChanged<T>(T value, string fileName, bool encrypt)
        {
            string temporary = fileName + ".new";
            Utility.SaveToFile(value, temporary, false);
            byte[] wanted = File.ReadAllBytes(temporary);
            File.Delete(temporary);

            if (File.Exists(fileName))
            {
                byte[] current = File.ReadAllBytes(fileName);
                if (encrypt)
                {
                    try
                    {
                        current = AssetManagement.Library.Security.AesCryptor.Decrypt(current, AssetManagement.Library.Security.KeyGenerator.SharedKeyGenerator());
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        current = null;
                    }
                }

                if (current != null && current.SequenceEqual(wanted))
                {
                    return false;
                }
            }

            Utility.SaveToFile(value, fileName, encrypt);
            return true;
        }

        [DataContract(Name = "Registration", Namespace = AgentDataContract.Namespace)]
        private sealed class MfpRegistration
        {
            [DataMember] public string AgentGuid { get; set; }
            [DataMember] public string Username { get; set; }
            [DataMember] public string Password { get; set; }
            [DataMember] public string CustomerId { get; set; }
            [DataMember] public string CustomerName { get; set; }
            [DataMember] public CustomerKeys CustomerKeys { get; set; }
        }

        [DataContract(Name = "Communication", Namespace = AgentDataContract.Namespace)]
        private sealed class MfpCommunication
        {
            [DataMember] public CommunicationConfiguration Communication { get; set; }
            [DataMember] public Api[] Apis { get; set; }
        }
    }

    /// <summary>
    /// Exit codes of msiexec.
    /// </summary>
    public enum MsiExitCode
    {
        SUCCESS = 0,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INSTALL_USEREXIT = 1602,
        ERROR_INSTALL_FAILURE = 1603,
        ERROR_INSTALL_SUSPEND = 1604,
        ERROR_UNKNOWN_PRODUCT = 1605,
        ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
        ERROR_INSTALL_ALREADY_RUNNING = 1618,
        ERROR_INSTALL_PACKAGE_INVALID = 1620,
        ERROR_PRODUCT_VERSION = 1638,
        ERROR_SUCCESS_REBOOT_INITIATED = 1641,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010,
    }

    /// <summary>
    /// Button styles (MB_*) of the message boxes the updater shows through its notification channel.
    /// </summary>
    public static class MsgBoxButtons
    {
        public const int Ok = 0x0;
        public const int OkCancel = 0x1;
        public const int YesNo = 0x4;
    }
}

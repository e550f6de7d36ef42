using System;
using ElteLix.Communications.Contracts;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// The response message containing information about installed plugin.
    /// </summary>
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class InstallPluginResponse : BasePropertyStorageMessageContract
    {
        /// <summary>
        /// Unlike the data-contract uninstall and disable responses, this is a message contract. It
        /// declares no members of its own.
        /// </summary>
        public InstallPluginResponse()
        {
        }
    }
}

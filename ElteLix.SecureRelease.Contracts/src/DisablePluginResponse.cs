using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// The response message containing information about disabled plugin.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class DisablePluginResponse : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Declares no members of its own, so an empty instance is the whole reply.
        /// </summary>
        public DisablePluginResponse()
        {
        }
    }
}

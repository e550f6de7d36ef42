/*
 * Plugin contract combining the job operations with the plugin's description and a settable
 * disabled flag.
 */
using System;

namespace ElteLix.SecureRelease.Contracts
{
    public interface ISecureReleasePlugin : ISecureReleaseJobOperations, ISecureReleaseDataContractJobOperations
    {
        PluginInformation PluginInformation { get; }

        Boolean Disabled { get; set; }
    }
}

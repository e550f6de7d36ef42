/*
 * Supplies the machine name and looks up servers, either those available to given owners or one by
 * name.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Collections.Generic;

    public interface IServerInformationProvider
    {
        string MachineName { get; }

        IList<ServerInformation> FindServersForUser(IList<string> owners);

        ServerInformation FindServerByName(string serverName);
    }
}

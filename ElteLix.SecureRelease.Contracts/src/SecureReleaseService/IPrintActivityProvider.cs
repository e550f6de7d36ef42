/*
 * Queries recorded print activity, per user for given owners and print groups, or per server for
 * print groups.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Collections.Generic;

    public interface IPrintActivityProvider
    {
        IEnumerable<PrintActivity> FindUserPrintActivity(IEnumerable<string> owners, IEnumerable<string> printGroups);

        IEnumerable<ServerPrintActivity> FindServerPrintActivity(IEnumerable<string> printGroups);
    }
}

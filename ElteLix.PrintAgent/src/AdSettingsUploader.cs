/*
 * Sends Active Directory settings and the given credentials to the beacon service as a schema
 * version 1.0 request; it returns Succeeded whenever the call returns, and any exception reaches
 * the caller.
 */
using System.IO;
using static ElteLix.PrintAgent.Communication.Channels;

namespace ElteLix.PrintAgent
{
    using Contracts;

    public static class AdSettingsUploader
    {
        public static PostStatus UploadSettings(string username, string password, string adsettings)
        {
            {
                IBeaconService beaconService = BeaconService;

                beaconService.PutActiveDirectorySettings(new PutSettingsRequest { SchemaVersion = new System.Version(1, 0), UserName = username, Password = password, Settings = adsettings });
                return PostStatus.Succeeded;
            }
        }
    }
}

using System.IO;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
    using Contracts;

    public static class AdSettingsUploader
    {
        public static PostStatus UploadSettings(string username, string password, string adsettings)
        {
            using (BeaconHelper beaconHelper = new BeaconHelper(username, password))
            using (Stream stream = BeaconHelper.Serialize(adsettings))
            {
                IBeaconService beaconService = beaconHelper.BeaconService;

                return beaconService.UploadAdSettings(Agent.Hostname, stream, out _);
            }
        }
    }
}

using ElteLix.PrintAgent;
using System;
using System.IO;
using System.Net;
using System.Text;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
    using Contracts;

    public static class FileOperations
    {
        public enum Status
        {
            Succeeded  = 0,
            RejectedByServer = 1,
            OperationFailed = 2,
        }

        public static Status UploadFile(string path)
        {
            Status result = Status.OperationFailed;
            var credentials = Agent.Settings.Users[0];
            try
            {
                using(BeaconHelper beaconHelper = new BeaconHelper(credentials.Username, credentials.Password))
                {
                    IBeaconService beaconService = beaconHelper.BeaconService;
                    String filename = Path.GetFileName(path);
                    byte[] data = File.ReadAllBytes(path);

                    Stream stream = new MemoryStream(data);
                    var details = new UploadRequestDetails
                    {
                        HostMachineName = Agent.Hostname,
                        Encoding = Encoding.UTF8.WebName,
                        Filename = filename,
                        MimeType = null
                    };

                    result = beaconService.UploadFile(details, stream) == PostStatus.Ok ? Status.Succeeded : Status.RejectedByServer;

                    Logger.Log("Automatic AD upload file '{0}' - {1}.", Path.GetFileName(path), result == Status.Succeeded ? "uploaded successfully" : "rejected by server");
                }
            }
            catch(WebException ex)
            {
                Logger.LogError(ex, "HR AD upload post failed with WebException (if 500, check HR settings & offline). {0}", ex);
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "ADSettings post returned the exception. {0}", ex);
            }

            return result;
        }
    }
}

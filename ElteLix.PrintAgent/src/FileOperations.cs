/*
 * Uploads a file to the beacon service's ImportUsers and reports the outcome as a Status, logging
 * failures instead of throwing. It also forwards file deletion to a library helper. UploadFile
 * reads the whole file into memory, passes its bare file name and a memory stream to the service,
 * and returns Succeeded once that call returns. A WebException or any other exception is logged
 * and leaves the result at OperationFailed.
 */
using ElteLix.PrintAgent;
using System;
using System.IO;
using System.Net;
using System.Text;
using ElteLix.PrintAgent.Logging;
using static ElteLix.PrintAgent.Communication.Channels;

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

        /// <summary>
        /// Deletes the file; failures are logged, not thrown (the print tracker's spool clean-up calls it).
        /// </summary>
        public static bool DeleteFileNoThrow(string path) => ElteLix.Library.FileOperations.DeleteFileNoThrow(path);

        public static Status UploadFile(string path)
        {
            // Starts as OperationFailed, so every exception path returns that value.
            Status result = Status.OperationFailed;
            try
            {
                {
                    IBeaconService beaconService = BeaconService;
                    String filename = Path.GetFileName(path);
                    byte[] data = File.ReadAllBytes(path);

                    Stream stream = new MemoryStream(data);
                    // the agent's signed channel names the host; the server imports the users of the file
                    beaconService.ImportUsers(filename, stream);
                    result = Status.Succeeded;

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

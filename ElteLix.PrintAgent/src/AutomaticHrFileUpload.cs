/*
 * Moves CSV files from an upload subfolder of the configured folder into an uploaded subfolder
 * under a timestamped name, sends each one to the server through FileOperations.UploadFile, and
 * moves rejected files into a rejected subfolder. An interlocked flag lets only one Pump run
 * proceed at a time, and a concurrent call returns at once. Files are taken oldest-created first.
 * After a successful upload, the copy in uploaded is deleted only when the Active Directory
 * scheduling settings ask for automatic deletion. A per-file upload error is logged and skips that
 * file, while any other error is logged and stops the run.
 */
using System;
using System.IO;
using System.Linq;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent
{
    using System.Threading;
    using Contracts;

    internal static class AutomaticHrFileUpload
    {
        private const string fileSearchPattern = "*.csv";

        /// <summary>
        /// Holds 0 when idle and 1 while a Pump run is active; it is set and cleared only through
        /// Interlocked.
        /// </summary>
        private static int processing = 0;

        public static void Pump()
        {
            if(System.Threading.Interlocked.CompareExchange(ref processing, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var autoUploadFolder = LocalConfig.Current.AutomaticHrFileUploadPath;

                // If the configured folder is missing there is nothing to do; the finally block
                // still clears the busy flag.
                if(!Directory.Exists(autoUploadFolder))
                {
                    return;
                }

                var sourceFolder = Path.Combine(autoUploadFolder, "upload");

                if(!Directory.Exists(sourceFolder))
                {
                    Directory.CreateDirectory(sourceFolder);
                }

                var uploadedFolder = Path.Combine(autoUploadFolder, "uploaded");

                if(!Directory.Exists(uploadedFolder))
                {
                    Directory.CreateDirectory(uploadedFolder);
                }

                var filesUploaded = 0;

                // Only the top level of the upload folder is scanned, ordered by creation time so
                // older drops go first.
                foreach(var fullPath in new DirectoryInfo(sourceFolder).GetFiles(fileSearchPattern, SearchOption.TopDirectoryOnly)
                    .OrderBy(f => f.CreationTime)
                    .Select(f => f.FullName))
                {

                    var justFileName = Path.GetFileName(fullPath);
                    var destinationPath = Path.Combine(uploadedFolder, justFileName);

                    // Path for copy attempts when destination exists
                    int fileNameExtPt = destinationPath.LastIndexOf(".", destinationPath.Length);
                    string CopyExtension = "[{0:d4}-{1:d2}-{2:d2}-{3:d2}{4:d2}{5:d2}]";
                    // The stamp is inserted before the last dot, which lies in the .csv extension:
                    // staff.csv becomes staff[yyyy-MM-dd-HHmmss].csv, with a four-digit year,
                    // two-digit fields and the local clock.
                    destinationPath = destinationPath.Insert(fileNameExtPt, string.Format(CopyExtension,
                        DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second));

                    // The file is moved before the upload, so it leaves the upload folder even if
                    // the upload fails; a failed move leaves it in place for a later run.
                    if(MoveFileNoThrow(fullPath, destinationPath))
                    {
                        try
                        {
                            FileOperations.Status result = FileOperations.UploadFile(destinationPath);

                            // Any result other than Succeeded or RejectedByServer leaves the file
                            // in the uploaded folder under its stamped name, and the scan does not
                            // look there.
                            if(result != FileOperations.Status.Succeeded)
                            {
                                if(result == FileOperations.Status.RejectedByServer)
                                {
                                    var rejFolder = Path.Combine(autoUploadFolder, "rejected");

                                    if(!Directory.Exists(rejFolder))
                                    {
                                        Directory.CreateDirectory(rejFolder);
                                    }

                                    // The stamped name is kept, so repeated rejections of the same
                                    // source name only collide when they fall in the same second.
                                    File.Move(destinationPath, Path.Combine(rejFolder, Path.GetFileName(destinationPath)));
                                    Logger.Log("Automatic AD upload file '{0}' has been rejected.", justFileName);
                                }

                                continue;
                            }
                            else
                            {
                                filesUploaded += 1;

                                // Progress is logged once for every 100 successful uploads, and
                                // then the count restarts; a run with fewer than 100 logs nothing
                                // here.
                                if(filesUploaded >= 100)
                                {
                                    Logger.Log("Automatic AD upload pump has uploaded {0} files.", filesUploaded);
                                    filesUploaded = 0;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // This covers a failed move into the rejected folder and anything
                            // UploadFile lets through; the file stays where it is and the loop
                            // continues.
                            Logger.LogError(ex, "Automatic AD upload failed uploading file, '{0}'", destinationPath);
                            continue;
                        }

                        // When no scheduling settings exist, the null-conditional gives null,
                        // which does not equal AutomaticDeletion, so the file is kept.
                        if(SettingsManager.Instance.Settings.ActiveDirectoryScheduling?.UploadedAdFileSettings == UploadedAdFileSettings.AutomaticDeletion)
                        {
                            DeleteFileNoThrow(destinationPath);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Automatic AD upload pump has stopped due to an error.");
            }
            finally
            {
                Interlocked.Exchange(ref processing, 0);
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so one file that cannot be moved does not stop the
        /// run.
        /// </summary>
        private static bool MoveFileNoThrow(string fullPath, string destinationPath)
        {
            try
            {
                File.Move(fullPath, destinationPath);
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Automatic AD upload pump move file failed, '{0}'.", destinationPath);
                return false;
            }

            return true;
        }

        private static void DeleteFileNoThrow(string fullPath)
        {
            try
            {
                File.Delete(fullPath);
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Automatic AD upload pump delete file failed, '{0}'", fullPath);
            }
        }
    }
}

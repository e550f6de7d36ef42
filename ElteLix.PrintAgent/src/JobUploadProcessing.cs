using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Communication;
using ElteLix.Library;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Globalization;
using static ElteLix.Library.StringResources;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using PrintTracker.Contracts;
using static PrintTracker.Contracts.Enums;

namespace ElteLix.PrintAgent
{
    internal static class JobUploadProcessing
    {
        /// <summary>
        /// This is a flag set to one when the thread has already started to process the queue
        /// </summary> 
        private static int jobUploadInProcessing = 0;

        /// <summary>
        /// Process the job upload files dropped in the automatic upload folder
        /// </summary>
        public static void Pump()
        {
            // Check in a lock-free way whether the upload processing is already running.
            if (Interlocked.CompareExchange(ref jobUploadInProcessing, 1, 0) != 0)
                return;
            try
            {
                // Get the full path of the job upload directory.
                var dirPath = LocalConfig.Current.AutomaticHrFileUploadPath;

                // If the directory does not exist, terminate the current operation.
                if (System.IO.Directory.Exists(dirPath) == false)
                    return;

                // List all files in the directory.
                var files = new DirectoryInfo(dirPath).GetFiles();
                {
                    // Sort files based on the creation date.
                    var names = files.Where(f => f.Name.EndsWith(".reason.txt", StringComparison.OrdinalIgnoreCase) == false)
                        .OrderBy(f => f.CreationTimeUtc).Select(f => f.Name).ToArray();

                    // Process each file.
                    foreach (var name in names)
                    {
                        // Get the full path of the file.
                        var path = System.IO.Path.Combine(dirPath, name);
                        // Send the uploaded job data.
                        ProcessFileUploadNoThrow(path);
                    }
                }
            }
            catch (Exception e)
            {
                // Something unexpected happened during the operation.
                Log.ReportError(_("[HrJobUploadProcessing.Pump] Error: {0}"), e.Message);

                // Clear the comm client instance.
                LocalConfig.Current.ClearCommunicationClient();
            }
            finally
            {
                // Always, reset the "in process" flag.
                Interlocked.Exchange(ref jobUploadInProcessing, 0);
            }
        }

        /// <summary>
        /// Send the uploaded job data.
        /// </summary>
        /// <param name="fullPath">The full path of the upload job file.</param>
        private static void ProcessFileUploadNoThrow(string fullPath)
        {
            try
            {
                // Read job.
                var jobUpload = ReadJob_NoThrow(fullPath);
                if (jobUpload == null)
                    return;
                
                // Check the job stream before posting it.
                if ((jobUpload?.Job?.PageStream)?.Length == 0)
                {
                    throw new ArgumentNullException("stream");
                }

                // Post the job to the server.
                LocalConfig.Current.PostJob(jobUpload.Job, jobUpload.ReleaseTarget, TransactionType.AutoSubmission);           
            }
            finally
            {
                // Delete the job upload file.
                try
                {
                    File.Delete(fullPath);
                }
                catch (Exception e)
                {
                    Log.ReportWarning(e.Message);
                }
            }
        }
        
        private class JobUpload
        { 
            public Job Job;
            public string ReleaseTarget;
            public bool IsReprint;
            public TransactionType TransactionType;
            public DateTime ReleaseTime;
        }
        /// <summary>
        /// Read the specified job with no throwing exception.
        /// </summary>
        /// <param name="fullPath">The full path of the job upload file.</param>
        /// <returns>The job. null is returned on errors.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", 
            Justification = "The job page stream must be shared with the caller function and isn't disposed here.")]
        [SuppressMessage("Microsoft.Performance", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "An exceptional condition occurred when trying to read the specified file.",
            Justification = "This string creation only happens when an exceptional condition occurs.")]        
        [SuppressMessage("Microsoft.Performance", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "An error occurred while reading a job submission file ({0}{1}): {2}",
            Justification = "This string creation only happens when an exceptional condition occurs.")]        
        [SuppressMessage("Microsoft.Performance", "CA1807:AvoidUnnecessaryStringCreation", MessageId = "{0}{1}: {2}",
            Justification = "This string creation only happens when an exceptional condition occurs.")]
        private static JobUpload ReadJob_NoThrow(string fullPath)
        {
            // Create the message buffer.
            var message = new StringBuilder();

            try
            {
                // Read the number of lines in the file.
                string[] lines = System.IO.File.ReadAllLines(fullPath);

                // Let's see what we have got.
                if (lines.Length != 12)
                {
                    message.AppendLine(_("An exceptional condition occurred when trying to read the specified file."));
                    throw new FormatException();
                }

                // Start converting.
                var i = 0;
                var job = new Job();
                job.DocumentName = lines[i++];
                job.PageStream = null;

                // Reading file from path
                if (false == string.IsNullOrEmpty(lines[i]))
                {
                    using (FileStream fs = new FileStream(lines[i++], FileMode.Open, FileAccess.Read))
                    {
                        job.PageStream = StreamUtil.ReadMemoryStream(fs);
                    }
                }
                else if (string.IsNullOrEmpty(lines[++i]) == false)
                {
                    // Convert from base64 string to mem stream.
                    var objStream = Convert.FromBase64String(lines[i]);
                    job.PageStream = (false == StreamUtil.IsCompressedMimeFormatJob(objStream)) ? new MemoryStream(objStream) : null;
                }

                job.PrinterName = lines[i++];
                job.UserName = lines[i++];
                job.ReportingDomain = lines[i++];

                var deploymentType = lines[i++];
                if (string.IsNullOrEmpty(deploymentType) == false)
                    job.DeploymentType = GetDeploymentType(deploymentType);

                job.ClientComputerName = lines[i++];
                job.NumberOfPages = int.Parse(lines[i++]);
                job.SizeOfJobInBytes = int.Parse(lines[i++]);

                var jobUpload = new JobUpload
                {
                    Job = job,
                    IsReprint = false,
                    ReleaseTarget = lines[i++],
                    TransactionType = lines[i++].CastTo<TransactionType>(TransactionType.Unknown),
                };
                var releaseTimeIndex = i++;
                var releaseTime = TryParseDateTime(lines[releaseTimeIndex]);
                if (releaseTime == null)
                {
                    message.AppendLine(_("An exceptional condition occurred when trying to read the specified file."));
                    throw new FormatException();
                }
                jobUpload.ReleaseTime = releaseTime.Value;

                return jobUpload;
            }
            catch (Exception e)
            {
                Log.ReportError(_("[HrJobUploadProcessing.ReadJob_NoThrow] An error occurred while reading a job submission file ({0}{1}): {2}"), fullPath,
                    string.Empty, Log.CreateExceptionString(e));
            }
            finally
            {
                if (0 < message.Length)
                    System.IO.File.WriteAllText(fullPath + ".reason.txt", message.ToString());
            }

            return null;
        }

        /// <summary>
        /// Try to parse the given string as an IP address.
        /// </summary>
        /// <param name="address">The address to try.</param>
        /// <returns>An IP address or null if parsing or resolve failed.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2004:RemoveCallsToGCKeepAlive", MessageId = "System.GC.KeepAlive(System.Object)",
            Justification = "The KeepAlive call is required to avoid memory corruption on some few bizarre cases.")]
        private static IPAddress TryResolveIpAddress(string address)
        {
            try
            {
                var entry = Dns.GetHostEntry(address);
                var ip = entry.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork || x.AddressFamily == AddressFamily.InterNetworkV6);

                GC.KeepAlive(address);
                GC.KeepAlive(entry.AddressList);

                return ip;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Try to parse the given string as an IP address.
        /// </summary>
        /// <param name="address">The address to try.</param>
        /// <returns>An IP address or null if parsing failed.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2004:RemoveCallsToGCKeepAlive", MessageId = "System.GC.KeepAlive(System.Object)",
            Justification = "The KeepAlive call is required to avoid memory corruption on some few bizarre cases.")]
        private static IPAddress TryParseIpAddress(string address)
        {
            try
            {
                var ip = IPAddress.Parse(address);

                GC.KeepAlive(address);

                return ip;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Try to parse the given string as a log date and time.
        /// </summary>
        /// <param name="time">The time to try.</param>
        /// <returns>A date and time structure or null if parsing failed.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2004:RemoveCallsToGCKeepAlive", MessageId = "System.GC.KeepAlive(System.Object)",
            Justification = "The KeepAlive call is required to avoid memory corruption on some few bizarre cases.")]
        private static DateTime? TryParseDateTime(string time)
        {
            var cultureEnUs = new CultureInfo("en-US");

            var formats = new[]
            {
                "dd/MM/yyyy HH:mm:ss.fff",
            };

            foreach (var format in formats)
            {
                DateTime result;
                if (false == DateTime.TryParseExact(time, format, cultureEnUs, DateTimeStyles.None, out result))
                    continue;

                GC.KeepAlive(time);

                result = new DateTime(result.Ticks, DateTimeKind.Utc).ToLocalTime();
                if (false == result.Kind.EqualsOneOf(DateTimeKind.Local, DateTimeKind.Utc))
                    continue;

                return result;
            }

            return null;
        }
    }
}

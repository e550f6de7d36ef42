/*
 * Stores each released job's document data as a file in a dump folder and records the resulting
 * path, or a failure message, in the job's Tag.
 */
using System;
using System.IO;
using System.Linq;

namespace ElteLix.IppCore
{
    public class FileDumpJobReleaser : IJobReleaser
    {
        public string JobDumpFolder { get; }

        /// <summary>
        /// Creates the folder when it is missing, so ReleaseJob can write without checking.
        /// </summary>
        public FileDumpJobReleaser(string dumpFolder)
        {
            JobDumpFolder = dumpFolder;
            if (!Directory.Exists(JobDumpFolder))
            {
                Directory.CreateDirectory(JobDumpFolder);
            }
        }

        public void ReleaseJob(IppJobObject job)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Name takes the form "[user] job"; characters that are not valid in file names are
            // stripped afterwards.
            var filename = "[" + job.JobOriginatingUserName + "] " + job.JobName;
            filename = new string(filename.Where(c => !invalidChars.Contains(c)).ToArray());
            if (!filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Appends ".pdf" only when the document format ends with "pdf" and the name lacks
                // the extension; a null format counts as empty.
                if ((job.JobInfo.DocumentFormat ?? "").EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    filename = filename + ".pdf";
                }
            }

            var path = System.IO.Path.Combine(JobDumpFolder, filename);
            try
            {
                // File.WriteAllBytes overwrites an existing file, so two jobs with the same user
                // and job name end up in one file.
                File.WriteAllBytes(path, job.JobInfo.JobDataStorage.GetBytes());
                job.Tag = path;
            }
            catch
            {
                // Any exception is swallowed; the Tag text is the only sign of failure.
                job.Tag = "Failed to dump to disk.";
            }
        }
    }
}

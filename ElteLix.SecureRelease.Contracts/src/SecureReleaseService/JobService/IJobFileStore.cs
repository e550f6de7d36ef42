/*
 * Contract for the file store that holds job data under the configured root. Both CreateFile and
 * CreateFilePath come in two forms, one keyed by a single identifier and one by a parent and
 * attachment identifier. Both forms take an owner and return a path string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobFileStore
    {
        IJobFileStoreConfiguration Configuration { get; }

        Stream AccessFile(string storeFilePath, JobFileAccessMode mode, string spoolFilePath = null);

        string CreateFile(Guid identifier, string owner);

        string CreateFile(Guid parentId, Guid attachmentId, string owner, bool forAtomicRename = false);

        string CreateFilePath(Guid identifier, string owner);

        string CreateFilePath(Guid parentId, Guid attachmentId, string owner, bool forAtomicRename = false);

        long GetFileSize(string path);

        /// <summary>
        /// Both purge members take a DateTime boundary and return an int; PurgeUnknownJobStoreFiles
        /// also takes the paths to treat as known.
        /// </summary>
        int PurgeUnknownJobStoreFiles(IEnumerable<string> knownJobStoreFiles, DateTime boundary);

        int PurgeJobStoreEmptyDirectories(DateTime boundary);

        void PurgeAttachments(Guid parentId, string owner);

        void RemoveFile(string path);

        void MoveFile(string source, string destination);
    }
}

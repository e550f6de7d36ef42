using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

namespace ElteLix.Library.ExtensionMethods
{
    /// <summary>
    /// This class is based on the sample code from http://msdn.microsoft.com/en-us/library/dd408095(v=vs.85).aspx
    /// Use these methods to read and access properties in a C# wrapped custom action
    /// </summary>
    public static class SessionExtensions
    {
        private const string DeferredLogFileName = "Deferred.log";
        private const string TempDirKey = "TempDir";
        private const string TempDirTargetPath = @"D.Temp";

        /// <summary>
        /// Retrieved any pending properties written to a temporary file
        /// </summary>
        /// <param name="session"></param>
        public static void GetDeferredProperties(this Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            string deferredLog = GetDeferredLog(session);
            if (File.Exists(deferredLog))
            {
                // Read once before the loop so every line goes to the same target:
                // CustomActionData when deferred, session properties otherwise.
                bool deferred = session.IsDeferredMode();
                foreach (string line in File.ReadLines(deferredLog))
                {
                    // Each line holds one serialized CustomActionData, so the file can collect
                    // several appended calls to SetDeferredProperties.
                    CustomActionData data = new CustomActionData(line);
                    foreach (KeyValuePair<string, string> pair in data)
                    {
                        if (deferred)
                        {
                            session.CustomActionData[pair.Key] = pair.Value;
                        }
                        else
                        {
                            session[pair.Key] = pair.Value;
                        }
                    }
                }
                // The file is deleted only after all lines are applied; if a line throws, the file
                // stays and the same lines are applied again on the next call.
                File.Delete(deferredLog);
            }
        }

        /// <summary>
        /// There are some cases where there is a type 257 thrown when calling session.GetTargetPath(directory)
        /// This gets the temp directory in both a scheduled Immediate Action and in a deferred action
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static string GetTempDirectory(this Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Deferred, commit and rollback actions read the directory from CustomActionData under
            // "TempDir" and fall back to the user temp path when that key is absent.
            if (session.IsDeferredMode())
            {
                if (!session.CustomActionData.ContainsKey(TempDirKey))
                {
                    return Path.GetTempPath();
                }
                
                return session.CustomActionData[TempDirKey];
            }
            else
            {
                try
                {
                    // Immediate actions resolve the directory from the install target path; an
                    // ArgumentException here falls back to the user temp path.
                    return session.GetTargetPath(TempDirTargetPath);
                }
                catch (ArgumentException)
                {
                    return Path.GetTempPath();
                }
            }
        }

        /// <summary>
        /// Determines if the action is deferred, rollback or commit
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static bool IsDeferredMode(this Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Scheduled, commit and rollback all count as deferred, so all three read and write
            // CustomActionData, not session properties.
            return session.GetMode(InstallRunMode.Scheduled) ||
                    session.GetMode(InstallRunMode.Commit) ||
                    session.GetMode(InstallRunMode.Rollback);
        }

        /// <summary>
        /// Write the deferred property to a temporary file
        /// </summary>
        /// <param name="session"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetDeferredProperty(this Session session, string name, string value)
        {
            // Wraps a single pair so it goes through the same append path as
            // SetDeferredProperties.
            session.SetDeferredProperties(new CustomActionData { { name, value } });
        }

        /// <summary>
        /// Write the deferred properties to a temporary file
        /// </summary>
        /// <param name="session"></param>
        /// <param name="data"></param>
        public static void SetDeferredProperties(this Session session, CustomActionData data)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            string deferredLog = GetDeferredLog(session);
            // The temp directory may not exist yet in immediate mode, so it is created before
            // appending.
            string logDir = Directory.GetParent(deferredLog).FullName;
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // Appends rather than overwrites, so earlier pending properties stay until
            // GetDeferredProperties reads and deletes the file.
            using (StreamWriter stream = File.AppendText(deferredLog))
            {
                stream.WriteLine(data.ToString());
            }
        }

        private static string GetDeferredLog(this Session session)
        {
            // Both writer and reader must resolve the same temp directory, or the reader never
            // finds the file.
            return Path.Combine(session.GetTempDirectory(), DeferredLogFileName);
        }
    }
}

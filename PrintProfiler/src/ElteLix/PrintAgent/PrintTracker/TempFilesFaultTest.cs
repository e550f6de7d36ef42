/*
 * Fault test that reports a fault when the tracker spool directory is missing or holds more than
 * the allowed number of files. Each faulted case fills errorMessage with a formatted resource
 * string.
 */
using System;
using System.Globalization;
using System.IO;
using ElteLix.PrintAgent.PrintTracker.Resources;


namespace ElteLix.PrintAgent.PrintTracker
{
    class TempFilesFaultTest : IFaultTest
    {
        int maxTempFiles;
        string trackerSpoolDir;

        public TempFilesFaultTest(String trackerSpoolDir, int maxTempFiles)
        {
            this.trackerSpoolDir = trackerSpoolDir;
            this.maxTempFiles = maxTempFiles;
        }

        #region IFaultTest Members

        public bool IsFaulted(out string errorMessage)
        {
        	ElteLix.Library.Log.ReportDebug(10, "[TempFilesFaultTest.IsFaulted] Checking whether there are more than {0} files in '{1}'.", maxTempFiles, trackerSpoolDir);
            // Stays null when no fault is found.
            errorMessage = null;
            bool result;

            // If the temp spool directory does not exist, report a fault.
            if (false == Directory.Exists(trackerSpoolDir))
            {
                result = true;
                errorMessage = String.Format(CultureInfo.CurrentCulture, SR.ErrorDirectoryNotFound, trackerSpoolDir);
            }
            else
            {
                int count = 0;

                // Use an enumerator for efficiency. 
                foreach (string fileName in ElteLix.Library.FileSearcher.SearchForFiles(trackerSpoolDir))
                {
                    // Counting stops one file past the limit, so a very large directory is not
                    // fully enumerated. With maxTempFiles 10000, the loop breaks at count 10001
                    // and the test is faulted. Exactly 10000 files give a count of 10000, which is
                    // not a fault.
                    count++;
                    if (count > maxTempFiles)
                    {
                        break;
                    }
                }
                // A limit of 0 faults on the first file found.
                result = count > maxTempFiles;
                if (result)
                {
                    errorMessage = String.Format(CultureInfo.CurrentCulture, SR.FaultTooManyTempFiles, trackerSpoolDir, maxTempFiles);
                }
            }

            return result;
        }

        public string TestName
        {
            get
            {
                return "Temporary Files Test";
            }
        }

        #endregion
    }
}

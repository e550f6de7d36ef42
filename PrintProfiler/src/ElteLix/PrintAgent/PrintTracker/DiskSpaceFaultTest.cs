using System;
using System.Globalization;
using System.IO;
using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// This fault test ensures that there is enough free disk space to print.
    /// </summary>
    internal class DiskSpaceFaultTest : IFaultTest
    {
        #region Fields

        private long minDiskSpace;
        private DriveInfo rootDriveInfo;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Construct a disk space fault test.
        /// </summary>
        /// <param name="trackerSpoolDir">Spool directory.</param>
        /// <param name="minDiskSpace">Minimum disk space (in megabytes).</param>
        public DiskSpaceFaultTest(string trackerSpoolDir, long minDiskSpace)
        {
            // Only the root drive of the spool path is checked; a spool folder on a mounted volume
            // is measured against its root drive.
            this.rootDriveInfo = new DriveInfo(Path.GetPathRoot(trackerSpoolDir));
            // An unready drive, such as an empty removable drive, fails construction at once
            // instead of faulting on each check.
            if (!this.rootDriveInfo.IsReady)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.ErrorDriveIsNotValid, this.rootDriveInfo.Name));
            }

            // Megabytes; a value of zero or less can never fault.
            this.minDiskSpace = minDiskSpace;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Checks to see if there is enough free disk space to print.
        /// </summary>
        /// <param name="errorMessage">Fault message to log and/or send.</param>
        /// <returns>True if there is not enough disk space, otherwise false.</returns>
        public bool IsFaulted(out string errorMessage)
        {
            Log.ReportDebug(10, "[DiskSpaceFaultTest.IsFaulted] Checking that the drive '{0}' has at least {1:N0} MiB of free space.", this.rootDriveInfo.Name, this.minDiskSpace);

            errorMessage = null;
            // Divides by 1024 twice, truncating to whole MiB; for example 1,572,863 bytes gives 1
            // MiB.
            long freeSpace = this.rootDriveInfo.AvailableFreeSpace / 1024 / 1024;
            // Free space exactly equal to the minimum passes.
            bool faulted = (freeSpace < this.minDiskSpace);

            if (faulted)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, SR.FaultInsufficientDiskSpace,
                                             this.rootDriveInfo.Name, freeSpace, this.minDiskSpace);
            }

            return faulted;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets the name of the fault test.
        /// </summary>
        public string TestName
        {
            get { return "Disk Space Test"; }
        }

        #endregion Properties
    }
}

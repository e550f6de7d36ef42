using System;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Encapuslates a print job.
    /// </summary>
    internal class PrintJobEventArgs : EventArgs
    {
        #region Fields

        private int jobId;
        private string printerName;

        #endregion Fields
        
        #region Constructors

        /// <summary>
        /// Create print job event args.
        /// </summary>
        /// <param name="printerName">The name of the printer.</param>
        /// <param name="jobId">The job id.</param>
        public PrintJobEventArgs(string printerName, int jobId)
        {
            this.printerName = printerName;
            this.jobId = jobId;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets job id.
        /// </summary>
        public int JobId
        {
            get { return this.jobId; }
        }

        /// <summary>
        /// Gets printer name.
        /// </summary>
        public string PrinterName
        {
            get { return this.printerName; }
        }

        #endregion Properties
    }
}

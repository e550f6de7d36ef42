using System.ComponentModel;

namespace ElteLix.SecureRelease.Library.Lpr
{
    /// <summary>
    /// Contains event data for the <see cref="LprClient.SendingJobData" /> event.
    /// </summary>
    public class SendingJobDataEventArgs
        : CancelEventArgs
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="jobNumber">The job number of the job that is being sent.</param>
        public SendingJobDataEventArgs(int jobNumber)
        {
            // Cancel comes from CancelEventArgs; setting it makes the client abort the job and
            // throw OperationCanceledException.
            this.jobNumber = jobNumber;
        }

        #endregion Constructors

        #region Properties / Indexers

        /// <summary>
        /// Gets a value containing the job number of the job being sent.
        /// </summary>
        public int JobNumber
        {
            get { return jobNumber; }
        }

        #endregion Properties / Indexers

        #region Fields

        private int jobNumber;

        #endregion Fields
    }
}

using System;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Encapsulates a refresh job tag event.
    /// </summary>
    internal class RefreshJobTagEventArgs : EventArgs
    {
        #region Fields

        private string jobTag;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Create refresh job tag event args.
        /// </summary>
        /// <param name="jobTag">The new job tag to use.</param>
        public RefreshJobTagEventArgs(string jobTag)
        {
                // Null is accepted; no check is made on the tag.
                this.jobTag = jobTag;
        }
        
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets job tag.
        /// </summary>
        public string JobTag
        {
            get { return this.jobTag; }
            set { this.jobTag = value; }
        }

        #endregion Properties
    }
}

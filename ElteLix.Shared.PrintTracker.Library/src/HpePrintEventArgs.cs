using System;

namespace ElteLix.Shared.PrintTracker.Library
{
    /// <summary>
    /// Hpe Print Event Arguments
    /// </summary>
    public sealed class HpePrintEventArgs : EventArgs
    {
        /// <summary>
        /// Hpe Print Event Arguments Constructor
        /// </summary>
        /// <param name="hpePrint">New HpePrintCommands instanc</param>
        public HpePrintEventArgs(HpePrintCommands hpePrint)
        {
            // The instance is stored as given; a null argument is not rejected.
            HpePrint = hpePrint;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the HpePrintCommands associated with the print job
        /// </summary>
        public HpePrintCommands HpePrint
        {
            get;
            set;
        }

        #endregion
    }
}

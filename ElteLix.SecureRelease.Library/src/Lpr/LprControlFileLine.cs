using System.Text;

namespace ElteLix.SecureRelease.Library.Lpr
{
    /// <summary>
    /// Implements the base class for an LPR control file line (<para/> see RFC 1179 for more details).
    /// </summary>
    public abstract class LprControlFileLine
    {
        #region Methods

        /// <summary>
        /// Converts the control line text into a string.
        /// </summary>
        /// <returns>A string containing the value of the control line.</returns>
        public override string ToString()
        {
            // Code character, data, then '\n'. For example, 'P' with "jdoe" gives "Pjdoe\n".
            var sb = new StringBuilder();
            sb.Append(CommandCode);
            sb.Append(CommandDataToString());
            sb.Append("\n");
            return sb.ToString();
        }

        /// <summary>
        /// Converts the control command data into a string.
        /// </summary>
        /// <returns>The command data as a string.</returns>
        protected abstract string CommandDataToString();

        #endregion Methods

        #region Properties / Indexers

        /// <summary>
        /// Gets the command code.
        /// </summary>
        public abstract char CommandCode { get; }

        #endregion Properties / Indexers

        /// <summary>
        /// Constructs a new instance of <see cref="LprControlFileLine" />.
        /// </summary>
        protected LprControlFileLine()
        {
        }
    }
}

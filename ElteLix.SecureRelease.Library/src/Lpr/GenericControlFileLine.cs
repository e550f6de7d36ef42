namespace ElteLix.SecureRelease.Library.Lpr
{
    /// <summary>
    /// Represents a generic command file line having the general form: &lt;input_char&gt;&lt;command_string&gt;.
    /// </summary>
    public class GenericControlFileLine
        : LprControlFileLine
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance of the class, using the specified command code and other text.
        /// </summary>
        /// <param name="commandCode">The command code to use.</param>
        /// <param name="text">The data that completes the command string.</param>
        public GenericControlFileLine(char commandCode, string text)
        {
            // Neither value is checked. A null text adds no data, leaving a line that is only the
            // code and '\n'.
            this.commandCode = commandCode;
            this.text = text;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Converts the text property into a string.
        /// </summary>
        /// <returns>The text property as a string.</returns>
        protected override string CommandDataToString()
        {
            return text;
        }

        #endregion Methods

        #region Properties / Indexers

        /// <summary>
        /// Gets a value containing the command code.
        /// </summary>
        public override char CommandCode
        {
            get { return commandCode; }
        }

        #endregion Properties / Indexers

        #region Fields

        private char commandCode;
        private string text;

        #endregion Fields
    }

    /// <summary>
    /// Represents a generic file name to use in the control file (see RFC 1179).
    /// </summary>
    public class FileNameControlFileLine
        : GenericControlFileLine
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance of the class, using the specified file name.
        /// </summary>
        /// <param name="commandCode">The command code to use.</param>
        /// <param name="fileName">The file name to use.</param>
        public FileNameControlFileLine(char commandCode, string fileName)
            : base(commandCode, fileName)
        {
        }

        #endregion Constructors
    }
}

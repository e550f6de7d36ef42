using System;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
	/// Walk Reader abstract class.
	/// </summary>
	public abstract class WalkReader : IDisposable
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="WalkReader"/> class.
        /// </summary>
        /// <param name="filename"></param>
        public WalkReader(string filename)
        {
            Filename = filename;
        }

        /// <summary>
        /// Filename
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
		/// Reads data object from source.
		/// </summary>
		/// <returns>SNMP data object.</returns>
        public abstract SnmpDataObject Read();

        /// <summary>
        /// Writes all data objects read from source to a binary walk file.
        /// </summary>
        /// <param name="filename">Name of the binary file to be created</param>
        public void DumpToBinary(string filename)
        {
            // Writes from the reader's current position, so objects already taken with Read are
            // not included.
            using (BinaryWalkRecorder recorder = new BinaryWalkRecorder(filename))
            {
                WalkReader reader = this;

                while (true)
                {
                    SnmpDataObject data = reader.Read();

                    // Read returns null at the end of the source, and that is the only way this
                    // loop ends.
                    if (data == null)
                        break;

                    recorder.Write(data.Variable);
                }
            }
        }

        #region Deconstructor, Dispose

        /// <summary>
        /// Destructor.
        /// </summary>
        ~WalkReader()
        {
            // Runs only when Dispose was never called. Overrides must not touch other managed
            // objects when disposing is false.
            this.Dispose(false);
        }

        /// <summary>
        /// Disposes prematurely.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Disposes gently.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Stops the finaliser from running Dispose(false) again after an explicit dispose.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

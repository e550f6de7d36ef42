/*
 * Picks a WalkReader subclass from a file name's extension, matched without regard to case, and
 * lists the extensions it recognises.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
    /// Walk Reader Factory class
    /// </summary>
    public static class WalkReaderFactory
    {
        /// <summary>
        /// Create a walk reader
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static WalkReader Create(string fileName)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("fileName", fileName);
            // Any extension not listed, or none at all, falls through to BinaryWalkReader, the
            // reader used for .DAT; walk.Csv becomes .CSV and gets a CsvWalkReader.
            switch (Path.GetExtension(fileName).ToUpper())
            {
                case ".ASFX":
                    return new AsfxWalkReader(fileName);

                case ".CSV":
                    return new CsvWalkReader(fileName);

                case ".MIB":
                    return new PrintFleetWalkReader(fileName);

                case ".DAT":
                default:
                    return new BinaryWalkReader(fileName);
            }
        }

        static List<string> supportedExtensions = new List<string> { ".ASFX", ".CSV", ".MIB", ".DAT" };
        /// <summary>
        /// Each call wraps the static list in a new read-only view, so callers cannot change the
        /// list through it.
        /// </summary>
        public static ReadOnlyCollection<string> SupportedExtensions
        {
            get { return supportedExtensions.AsReadOnly(); }
        }
    }
}

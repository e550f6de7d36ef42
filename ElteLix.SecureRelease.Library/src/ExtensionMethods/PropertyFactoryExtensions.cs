using System;
using System.Collections.Generic;
using System.IO;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts;

namespace ElteLix.SecureRelease.Library.ExtensionMethods
{
    /// <summary>
    /// Converts between a list of strings and a single string property holding the values as one
    /// CSV line, so the two methods below are inverses of each other.
    /// </summary>
    public static class PropertyFactoryExtensions
    {
        /// <summary>
        /// Creates a property of a list of strings.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="values">The values; could be an empty list.</param>
        /// <returns>The property with the list.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/>
        /// is a null reference.</exception>
        /// <exception cref="ArgumentException"><paramref name="name"/>
        /// is empty.</exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="values"/> is a null reference.</exception>
        /// <exception cref="IOException">An unexpected I/O error happens.</exception>
        public static Property CreateListProperty(
            string name,
            IList<string> values)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("name", name);
            ArgumentValidator.ValidateArgumentNotNull("values", values);

            using (MemoryStream stream = new MemoryStream())
            {
                using (CsvWriter csvWriter = new CsvWriter(stream))
                {
                    foreach (string value in values)
                    {
                        csvWriter.Write(value);
                    }

                    // Flushing before rewinding is needed; without it the buffered CSV text may
                    // not be in the stream yet and the property would get a truncated or empty
                    // value.
                    csvWriter.Flush();

                    // Move to start of the stream so we can read that.

                    stream.Position = 0;

                    // Disposing the reader also disposes the memory stream, which the outer using
                    // blocks then dispose again.
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        return
                            PropertyFactory.CreateProperty(
                                TypeCode.String,
                                name,
                                streamReader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Creates a list of strings from a
        /// property of list strings.
        /// </summary>
        /// <param name="property">The property of a list
        /// of strings.</param>
        /// <returns>The list of strings.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="property"/> is a null reference.</exception>
        /// <exception cref="IOException">An unexpected I/O error happens.</exception>
        public static IList<string> CreateListFromProperty(Property property)
        {
            ArgumentValidator.ValidateArgumentNotNull("property", property);

            string value = property.GetValue<string>();

            // A null or empty value gives an empty list, so an empty list written by
            // CreateListProperty comes back as an empty list rather than one empty string.
            if (string.IsNullOrEmpty(value))
            {
                return new List<string>();
            }

            return TextOperations.SplitCsvLine(value);
        }
    }
}

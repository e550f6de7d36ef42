using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElteLix.Library {
	/// <summary>
	/// This class allows CSV (Comma Separated Values) to be written.
	/// </summary>
	public sealed class CsvWriter : IDisposable {
		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a stream.
		/// </summary>
		/// <remarks>
		/// Use this constructor if you wish the string writer to be buffered in memory.
		/// </remarks>
		/// <param name="stream">The stream to bind to.</param>
		public CsvWriter(Stream stream) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(stream);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a file path.
		/// </summary>
		/// <param name="path">The path to bind to.</param>
		public CsvWriter(string path) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(path);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a stream.
		/// </summary>
		/// <remarks>
		/// Use this constructor if you wish the string writer to be buffered in memory.
		/// </remarks>
		/// <param name="stream">The stream to bind to.</param>
		/// <param name="encoding">The encoding to use.</param>
		public CsvWriter(Stream stream, Encoding encoding) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(stream, encoding);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a file path.
		/// </summary>
		/// <param name="path">The path to bind to.</param>
		/// <param name="append">Whether or not to overwrite the file or append to the end of it.</param>
		public CsvWriter(string path, bool append) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(path, append);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a stream.
		/// </summary>
		/// <remarks>
		/// Use this constructor if you wish the string writer to be buffered in memory.
		/// </remarks>
		/// <param name="stream">The stream to bind to.</param>
		/// <param name="encoding">The encoding to use.</param>
		/// <param name="bufferSize">The buffer size to use.</param>
		public CsvWriter(Stream stream, Encoding encoding, int bufferSize) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(stream, encoding, bufferSize);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a file path.
		/// </summary>
		/// <param name="path">The path to bind to.</param>
		/// <param name="append">Whether or not to overwrite the file or append to the end of it.</param>
		/// <param name="encoding">The encoding to use.</param>
		public CsvWriter(string path, bool append, Encoding encoding) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(path, append, encoding);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Early binds a new instance of the CsvWriter class to a file path.
		/// </summary>
		/// <param name="path">The path to bind to.</param>
		/// <param name="append">Whether or not to overwrite the file or append to the end of it.</param>
		/// <param name="encoding">The encoding to use.</param>
		/// <param name="bufferSize">The buffer size to use.</param>
		public CsvWriter(string path, bool append, Encoding encoding, int bufferSize) {
			// Create a stream writer to hold the in-memory buffer...
			streamWriter = new StreamWriter(path, append, encoding, bufferSize);
			firstValueOnLine = true;
		}

		/// <summary>
		/// Closes the writer and the underlying stream/backing store.
		/// </summary>
		public void Close() {
			streamWriter.Close();
		}

		/// <summary>
		/// Clears all the resources for this object.
		/// </summary>
		public void Dispose() {
			if (streamWriter != null) {
				streamWriter.Dispose();
				streamWriter = null;
			}
		}
		
		/// <summary>
		/// Clears all buffers for the current writer and causes any buffered data to be written to the underlying stream/backing store.
		/// </summary>
		public void Flush() {
			streamWriter.Flush();
		}

		/// <summary>
		/// Writes a comma if the CSV is not at the start of a line.
		/// </summary>
		void WriteComma() {
			// The first value on a line gets no leading comma; every later value is preceded by
			// one.
			if (firstValueOnLine) {
				firstValueOnLine = false;
			}
			else {
				streamWriter.Write(Comma);
			}
		}

		public void WriteNewLine() {
			streamWriter.WriteLine();
			// Resets the flag so the next value starts a new row without a leading comma.
			firstValueOnLine = true;
		}

		public void WriteRawString(string rawValue) {
			// Write the comma...
			WriteComma();

			// Write the value unencoded...
			if (rawValue != null && rawValue.Length > 0) {
				streamWriter.Write(rawValue);
			}
		}		
		
		public void Write(char value) {
			Write(new string(value, 1));
		}
		
		/// <summary>
		/// Writes a string into the CSV, escaping the value if necessary.
		/// </summary>
		/// <param name="value">The string to write to the CSV.</param>
		public void Write(string value) {
			// Write the comma...
			WriteComma();
			
			// Encode the value in quotes, escaping certain characters...
			streamWriter.Write(StringDelimiterChar);
			if (value != null) {
				foreach (char ch in value) {
					// A quote is doubled, as CSV requires, so a"b is written as "a""b".
					if (ch == StringDelimiterChar) {
						// We must either quote any character quotes or remove them...
						streamWriter.Write(EscapeChar);
						streamWriter.Write(ch);
					}
					else if (ch == '\r' || ch == '\n') {
						// Replace newline characters with a space...
						streamWriter.Write(' ');
					}
					else {
						// Perfectly valid value...
						streamWriter.Write(ch);
					}
				}
			}
			// A null string is written as "", which is an empty quoted field.
			streamWriter.Write(StringDelimiterChar);
		}

		public void Write(bool value) {
			Write(value ? "true" : "false");
		}

		public void Write(decimal value) {
			// Numbers use the invariant culture so the decimal separator is always '.', never a
			// comma that would split the field.
			WriteRawString(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void Write(double value) {
			WriteRawString(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void Write(int value) {
			WriteRawString(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void Write(float value) {
			WriteRawString(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void Write(DateTime value) {
			// Dates are written without the time zone and quoted, e.g. "2020-01-31 13:05:09".
			Write(value.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
		}

		public void Write(object value) {
			// Work out the type of value we are writing...
			switch (Type.GetTypeCode(value == null ? null : value.GetType())) {
				case TypeCode.Boolean:
					Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture));
					break;
				case TypeCode.Char:
					Write(Convert.ToChar(value, CultureInfo.InvariantCulture));
					break;
				case TypeCode.String:
					Write(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					// Numeric types go out unquoted through WriteRawString; every other type is
					// quoted as text.
					WriteRawString(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
				default:
					Write(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
			}
		}
		
		/// <summary>The comma character.</summary>
		const char Comma = ',';
		
		/// <summary>The character needed to escape this character.</summary>
		const char EscapeChar = '\"';

		/// <summary>The character for starting and ending a string.</summary>
		const char StringDelimiterChar = '\"';

		bool firstValueOnLine;
		StreamWriter streamWriter;
	}
}

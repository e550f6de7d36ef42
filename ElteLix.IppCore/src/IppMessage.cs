/*
 * Reads and writes IPP messages in their big-endian binary form: two version bytes, a 16-bit
 * operation or status code, a 32-bit request id, grouped attributes, an end tag and, for print-job
 * and send-document operations, trailing job data. Parsing sends each value attribute to the list
 * chosen by the most recent group delimiter tag, and attaches nameless ones to the attribute
 * before them as extra values. GetBytes writes the header and groups back out. Pack and Unpack
 * wrap GetBytes and the byte-array constructor with Deflate compression and Base64, so a message
 * can be carried as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace ElteLix.IppCore
{
	public sealed class IppMessage
	{
		/// <summary>
		/// A null jobDataStorage falls back to in-memory storage, which is always the case for the
		/// byte-array constructor.
		/// </summary>
		private IppMessage(BinaryReaderBE br, IJobDataStorage jobDataStorage)
		{
			Version = new Version(br.ReadByte(), br.ReadByte());
			OperationId = (IppOperation)br.ReadInt16();
			RequestId = br.ReadInt32();
			JobDataStorage = jobDataStorage ?? new InMemoryJobDataStorage();

			// Value attributes that come before any group delimiter are collected in
			// OtherAttributes.
			var attrs = OtherAttributes;
			IppAttribute prev = null;
			for (;;)
			{
				var tag = (IppAttributeTag)br.ReadByte();
				// Tags up to 0x0F are delimiters and only switch the target list; other delimiters
				// without their own list go to OtherAttributes. Higher tags are value tags,
				// followed by a name and a value, each with a 16-bit length.
				if (tag == IppAttributeTag.OperationAttributes) attrs = OperationAttributes;
				else if (tag == IppAttributeTag.JobAttributes) attrs = JobAttributes;
				else if (tag == IppAttributeTag.EndOfAttributes) break;
				else if (tag == IppAttributeTag.PrinterAttributes) attrs = PrinterAttributes;
				else if (tag == IppAttributeTag.UnsupportedAttributes) attrs = UnsupportedAttributes;
				else if ((byte)tag <= 0x0F) attrs = OtherAttributes;
				else // Value tag, parse & add
				{
					var nameBytes = br.ReadBytes(br.ReadInt16());
					var valueBytes = br.ReadBytes(br.ReadInt16());

					var attr = new IppAttribute(tag, nameBytes, valueBytes);
					// An empty name marks another value of the previous attribute, for example the
					// next entry of a multi-valued keyword list. Such a value is chained with
					// SetNextValue rather than added to a list, and if it has no attribute before
					// it the parser throws.
					if (attr.NameRawBytes.Length == 0)
					{
						if (prev == null) throw new InvalidOperationException();

						prev.SetNextValue(attr);
					}
					else attrs.Add(attr);

					// prev also moves to a chained value, so each further nameless value is passed
					// to the one just before it.
					prev = attr;
				}
			}

			// For these two operations, everything left in the reader after the end tag is copied
			// into the job storage.
			if (OperationId == IppOperation.PrintJob || OperationId == IppOperation.SendDocument)
			{
				using (var ws = JobDataStorage.OpenWrite())
					br.CopyTo(ws);
			}
		}

		public IppMessage(byte[] bytes, int start, int length)
			: this(new BinaryBytesReaderBE(bytes, start, length), null)
		{
		}

		public IppMessage(Stream stream, IJobDataStorage jobDataStorage)
			: this(new BinaryStreamReaderBE(stream), jobDataStorage)
		{
		}

		/// <summary>
		/// Stream input with in-memory job storage, e.g. a response read by the client.
		/// </summary>
		public IppMessage(Stream stream)
			: this(stream, null)
		{
		}

		/// <summary>
		/// Builds an outgoing request with version 1.0 and a new running request id. The charset
		/// and natural-language operation attributes are added first.
		/// </summary>
		public IppMessage(IppOperation operation)
		{
			Version = new Version(1, 0);
			OperationId = operation;
			RequestId = IppUtilities.GetNextRunningNumber();

			OperationAttributes.Add(new IppAttribute(
				IppAttributeTag.Charset, "attributes-charset", "utf-8"));

			OperationAttributes.Add(new IppAttribute(
				IppAttributeTag.NaturalLanguage, "attributes-natural-language", "en"));

			JobDataStorage = new InMemoryJobDataStorage();
			AsRequest = true;
		}

		/// <summary>
		/// Reuses the request constructor, so a response also starts with the charset and language
		/// attributes. It then takes the request's id and version and stores the status code in the
		/// shared operation field.
		/// </summary>
		public IppMessage(IppStatusCode statusCode, int requestId, Version version)
			: this((IppOperation)statusCode)
		{
			RequestId = requestId;
			Version = version;
			AsRequest = false;
		}

		/// <summary>
		/// Only chooses whether Dump shows the header code as an operation or as a status. Parsed
		/// messages leave it false.
		/// </summary>
		public bool AsRequest;

		public readonly List<IppAttribute> OperationAttributes = new List<IppAttribute>();
		public readonly List<IppAttribute> JobAttributes = new List<IppAttribute>();
		public readonly List<IppAttribute> PrinterAttributes = new List<IppAttribute>();
		public readonly List<IppAttribute> UnsupportedAttributes = new List<IppAttribute>();
		internal readonly List<IppAttribute> OtherAttributes = new List<IppAttribute>();

		public Version Version { get; set; }
		public IppOperation OperationId { get; set; }
		/// <summary>
		/// The status and the operation share the same 16-bit header field, so this property just
		/// reinterprets OperationId.
		/// </summary>
		public IppStatusCode StatusCode { get { return (IppStatusCode)OperationId; } set { OperationId = (IppOperation)value; } }
		public Int32 RequestId { get; set; }
		public int JobDataLength { get { return JobDataStorage?.JobDataLength ?? 0; } }


		public IJobDataStorage JobDataStorage { get; }

		/// <summary>
		/// Groups are written in the order operation, printer, job, unsupported. Empty groups get
		/// no delimiter, and OtherAttributes is not written. Job data follows the end tag only when
		/// withData is set.
		/// </summary>
		public byte[] GetBytes(bool withData = false)
		{
			List<byte> bytes = new List<byte>();

			Action<byte[]> write = bs => { bytes.AddRange(bs); };

			Action<List<IppAttribute>, IppAttributeTag> writeAttrs = (attrs, tag) =>
			{
				if (attrs.Count == 0) return;

				write(new byte[] { (byte)tag });

				foreach (var a in attrs)
					write(a.GetBytes());
			};

			write(new byte[] { (byte)Version.Major, (byte)Version.Minor });
			// The cast to Int16 writes two bytes, which matches the ReadInt16 in the parser.
			write(BinaryReaderBE.GetBytes((Int16)OperationId));
			write(BinaryReaderBE.GetBytes(RequestId));

			writeAttrs(OperationAttributes, IppAttributeTag.OperationAttributes);
			writeAttrs(PrinterAttributes, IppAttributeTag.PrinterAttributes);
			writeAttrs(JobAttributes, IppAttributeTag.JobAttributes);
			writeAttrs(UnsupportedAttributes, IppAttributeTag.UnsupportedAttributes);

			write(new byte[] { (byte)IppAttributeTag.EndOfAttributes });

			if (withData)
				write(JobDataStorage.GetBytes());

			return bytes.ToArray();
		}

		/// <summary>
		/// Each lookup returns the first attribute with that name, or null; later duplicates are
		/// never reached.
		/// </summary>
		internal IppAttribute GetOperationAttr(string name)
		{
			return OperationAttributes.FirstOrDefault(x => x.Name == name);
		}
		internal IppAttribute GetPrinterAttr(string name)
		{
			return PrinterAttributes.FirstOrDefault(x => x.Name == name);
		}
		internal IppAttribute GetJobAttr(string name)
		{
			return JobAttributes.FirstOrDefault(x => x.Name == name);
		}

		public override string ToString()
		{
			return string.Format("[{0}] Id:{1} Attributes:O{2},J{3},P{4},U{5}+{6} Data:{7}",
				OperationId,
				RequestId,
				OperationAttributes.Count,
				JobAttributes.Count,
				PrinterAttributes.Count,
				UnsupportedAttributes.Count,
				OtherAttributes.Count,
				JobDataLength);

		}

		public string Dump()
		{
			var sb = new StringBuilder();

			sb.AppendFormat("Version:     {0}\r\n", Version);
			sb.AppendFormat("Status:      {0}\r\n", AsRequest ? OperationId.ToString() : StatusCode.ToString());
			sb.AppendFormat("Request Id:  {0}\r\n", RequestId);
			sb.AppendFormat("Data bytes:  {0}\r\n", JobDataLength);

			Action<List<IppAttribute>, string> dump = (attrs, group) =>
			{
				sb.AppendFormat("==== {0} Attributes {1}\r\n", group, attrs.Count);
				foreach (var a in attrs)
					sb.AppendLine(a.Dump());
			};

			dump(OperationAttributes, "Operation");
			dump(PrinterAttributes, "Printer");
			dump(JobAttributes, "Job");
			dump(UnsupportedAttributes, "Unsupported");
			dump(OtherAttributes, "Other");

			return sb.ToString();
		}

		/// <summary>
		/// GetBytes is called without job data, so the packed string carries only the header and
		/// attributes.
		/// </summary>
		public static string Pack(IppMessage ippMessage)
		{
			return Convert.ToBase64String(Compress(ippMessage.GetBytes()));
		}

		public static IppMessage Unpack(string base64String)
		{
			var bytes = Decompress(Convert.FromBase64String(base64String));
			return new IppMessage(bytes, 0, bytes.Length);
		}

		private static byte[] Compress(byte[] data)
		{
			using (var output = new MemoryStream())
			{
				using (var zip = new DeflateStream(output, CompressionMode.Compress))
				{
					zip.Write(data, 0, data.Length);
					// Closing the Deflate stream flushes its final block into output. ToArray is
					// called after Close, so the compressed bytes are complete.
					zip.Close();
					return output.ToArray();
				}
			}
		}

		private static byte[] Decompress(byte[] data)
		{
			using (var input = new MemoryStream(data))
			{
				// With leaveOpen false, disposing the Deflate stream also disposes input.
				using (var zip = new DeflateStream(input, CompressionMode.Decompress, false))
				{
					using (var output = new MemoryStream())
					{
						zip.CopyTo(output);
						zip.Flush();
						return output.ToArray();
					}
				}
			}
		}
	}
}

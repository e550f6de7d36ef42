/*
 * Wraps one print queue as listed by lpstat and sorts it by device URI into three kinds: a cloud
 * IPP(S) agent URI, the secure delivery port URI, or a local IPP endpoint that names a numeric
 * port. For delivery-port queues, it can also rebuild a DirectPrinter stored in the URI's "tag"
 * query parameter as Base64-encoded UTF-8 JSON.
 */
using Newtonsoft.Json;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SecurePullPrint.Service.Mac
{
	public partial class Printers
	{
		private class PrinterInfo
		{
			private static Regex SecurePrinterCloudIppsPattern = new Regex("paagent:evritro-ipps?://", RegexOptions.IgnoreCase);

			private static Regex SecurePrinterSdpPattern = new Regex("paagent://SecureDeliveryPort", RegexOptions.IgnoreCase);

			private static Regex SecurePrinterIppPattern = new Regex(".+:(?<port>\\d+)/ipp/print/secureprinter", RegexOptions.IgnoreCase);

			public string Name;

			public string Uri;

			public string Description;

			public bool IsCloudIppsPrinter()
			{
				// A null Uri is matched as an empty string, so it never counts as any kind.
				return SecurePrinterCloudIppsPattern.IsMatch(Uri ?? "");
			}

			public bool IsSecureDeliveryPortPrinter()
			{
				return SecurePrinterSdpPattern.IsMatch(Uri ?? "");
			}

			public bool IsLocalHostedIppPrinter()
			{
				return SecurePrinterIppPattern.IsMatch(Uri ?? "");
			}

			public DirectPrinter GetDirectPrinterAttached()
			{
				if (!IsSecureDeliveryPortPrinter())
				{
					return null;
				}
				if (!System.Uri.TryCreate(Uri, UriKind.Absolute, out var sdpUri))
				{
					return null;
				}
				// The query is split on '&', and each pair is split only at its first '='. The
				// first key equal to "tag" in any letter case wins, and Base64 '=' padding stays
				// in the value.
				string[] tag = (from x in (sdpUri.Query ?? "").TrimStart('?').Split('&').Select((string x) => x.Split("=".ToCharArray(), 2))
					where string.Equals(x.First(), "tag", StringComparison.OrdinalIgnoreCase)
					select x).FirstOrDefault();
				// A bare "tag" with no '=' yields a single element and is treated as no tag.
				if (tag == null || tag.Length != 2)
				{
					return null;
				}
				try
				{
					byte[] decodedTag = Convert.FromBase64String(tag.Last());
					return JsonConvert.DeserializeObject<DirectPrinter>(Encoding.UTF8.GetString(decodedTag));
				}
				catch (Exception ex)
				{
					// A bad Base64 or JSON tag still returns a non-null object, so
					// DetectDirectPrint treats the queue as DirectPrint, and the secure-queue
					// lookup skips it.
					Logger.LogError("[PrinterInfo.GetDirectPrinterAttached] Return empty DirectPrinter due to corrupted tag - " + ex.Message);
					return new DirectPrinter();
				}
			}
		}
	}
}

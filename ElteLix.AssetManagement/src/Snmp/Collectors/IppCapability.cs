/*
 * Finds an IPP endpoint for a printer and stores it as Asset.IppUrl. Collect tries the host name
 * collected so far, then the IP address. For each address, CollectIppUrl builds candidate URLs in
 * a fixed order and posts a Get-Printer-Attributes request to each until one answers with a usable
 * URL. That URL comes from the printer's own reply, not from the candidate, and an empty string is
 * stored when no candidate answers. Network and parse failures are logged and turn into null at
 * each level rather than propagating.
 */
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using IppCore = ElteLix.IppCore;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
	public class IppCapability : AbstractAssetDataCollector, IXmlDocumentation
	{
		public IppCapability()
			: base("Ipp Capability")
		{

		}

		/// <summary>
		/// Timeout in milliseconds for each probe's request.
		/// </summary>
		private const int IppRequestTimeout = 5000;

		public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
		{
			string ippUrl = CollectIppUrlNoThrow(asset.IPAddress, assetDataCollectedSoFar);

			try
			{
				var assetData = new AssetData()
					.AddValue("Asset.IppUrl", ippUrl ?? "");

				return assetData;
			}
			catch (Exception ex)
			{
				Logger.LogError($"[IppCapability.Collect] Failed to add IppUrl: {ex.Message}");
			}

			// Reached only if building the result throws; the normal path returns data even when
			// no URL was found.
			return null;
		}

		private static string CollectIppUrlNoThrow(IPAddress ipAddress, IAssetData assetDataCollectedSoFar)
		{
			try
			{
				// The IP address is tried only when the host name is missing or yields no URL.
				return CollectIppUrl(assetDataCollectedSoFar.GetValueOrDefault<string>("Asset.Hostname")) ??
				CollectIppUrl(ipAddress?.ToString());
			}
			catch (Exception ex)
			{
				Logger.LogError($"[IppCapability.Collect] Exception Occurred: {ex.Message}");
			}

			return null;
		}

		private static string CollectIppUrl(string networkAddress)
		{
			if (networkAddress == null)
				return null;

			// An address holding a colon is taken as IPv6 and bracketed, so fe80::1 becomes
			// [fe80::1] and its colons are not read as a port separator.
			var deviceNetwork = (networkAddress.IndexOf(':') >= 0) ? $"[{networkAddress}]" : networkAddress;

			// Select is lazy, so FirstOrDefault stops at the first candidate that returns a URL
			// and later candidates are never contacted.
			return (from url in new[]
				{
					$"ipp://{deviceNetwork}/",
					$"ipps://{deviceNetwork}/",
					$"ipps://{deviceNetwork}:443/",
					$"ipp://{deviceNetwork}/ipp/print/",  // Epson
				}
				select ProbePrinterForIppUrl(url)).FirstOrDefault(url => url != null);
		}

		/// <summary>
		/// Asks the printer at the given URL for its supported URIs and returns a usable
		/// IPP URL, or null when the printer does not answer properly.
		/// </summary>
		private static string ProbePrinterForIppUrl(string ippUrl)
		{
			Logger.LogVerbose($"[IppCapability.QueryIppUrl] querying {ippUrl}");

			var message = CreateIppMessage(ippUrl);

			string capableIppUrl = DoPost(ippUrl, message.GetBytes(false));

			return capableIppUrl;
		}

		/// <summary>
		/// Asks for only the two attributes GetUrlFromIppMessage reads, using IPP version 1.1.
		/// </summary>
		private static IppCore.IppMessage CreateIppMessage(string ippUrl)
		{
			var message = new IppCore.IppMessage(IppCore.IppOperation.GetPrinterAttributes)
			{
				Version = new Version(1, 1)
			};
			message.OperationAttributes.Add(new IppCore.IppAttribute(IppCore.IppAttributeTag.Uri, "printer-uri", ippUrl));
			message.OperationAttributes.Add(new IppCore.IppAttribute(IppCore.IppAttributeTag.Keyword, "requested-attributes", new[]
			{
				"printer-uri-supported",
				"uri-security-supported"
			}));
			return message;
		}

		private static string DoPost(string url, byte[] requestBody)
		{
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(IppCore.IppUtilities.NormalizeIppUri(url));
				request.Method = "POST";
				request.ContentType = "application/ipp";

				//We'll allow certificates even if they can't be verified
				request.ServerCertificateValidationCallback = (a, b, c, d) => true;

				request.Timeout = IppRequestTimeout;

				using (var requestStream = request.GetRequestStream())
				{
					requestStream.Write(requestBody, 0, requestBody.Length);
					requestStream.Flush();
				}

				using (var response = (HttpWebResponse)request.GetResponse())
				{
					// A reply of any other content type, such as an HTML error page, is treated as
					// no IPP support at this URL.
					if 
						(!response.ContentType.Equals("application/ipp", StringComparison.InvariantCultureIgnoreCase))
						return null;
					var ippMessage = new IppCore.IppMessage(response.GetResponseStream());
					var ippUrl = GetUrlFromIppMessage(ippMessage);

					return ippUrl?.ToString();
				}
			}
			catch (WebException e)
			{
				// The error response is closed to release the connection; the method still returns
				// null.
				var errorResponse = e.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					Logger.Log($"[IppCapability.DoPost] Web Exception. Status Code = '{errorResponse.StatusDescription}'");
				}
				e.Response?.Close();
			}
			catch (Exception e)
			{
				Logger.Log("[IppCapability.DoPost] Exception: {0}", e.Message);
			}

			return null;
		}

		private static Uri GetUrlFromIppMessage(IppCore.IppMessage ippMessage)
		{
			var securitySupportAttribute = ippMessage.PrinterAttributes.FirstOrDefault(a => a.Name == "uri-security-supported");
			var urlSupportAttribute = ippMessage.PrinterAttributes.FirstOrDefault(a => a.Name == "printer-uri-supported");

			var arrayOfSecuritySupport = securitySupportAttribute?.GetValue<IppCore.UriSecuritySupportedKeyword[]>();
			var arrayOfUrlSupport = urlSupportAttribute?.GetValue<Uri[]>();

			// Do not go any further.
			if (arrayOfSecuritySupport == null || arrayOfUrlSupport == null ||
				arrayOfSecuritySupport.Length != arrayOfUrlSupport.Length)
			{
				Logger.LogVerbose("[IppCapability.GetUrlFromIppMessage] Target printer did not return proper uri-security-supported and printer-uri-supported");
				
				return null;
			}

			// Favor unsecure connections.
			for (int i = 0; i < arrayOfSecuritySupport.Length; i++)
				if (arrayOfSecuritySupport[i] == IppCore.UriSecuritySupportedKeyword.None)
					return arrayOfUrlSupport[i];

			// Grab anything.
			return arrayOfUrlSupport.FirstOrDefault();
		}

		public XElement XmlDocumentation =>
			XmlDocumentationExtensions.XmlDocumentationElement("IppCapability")
				.XmlDocumentationAdd(new XElement("Name", Name))
				.XmlDocumentationAdd(new XElement("Description", "Return a URL that can use to connect to a printer. Prefer Ipp over Ipps."))
				.XmlDocumentationAdd(
					new XElement("Elements")
						.XmlDocumentationAdd(new Filter[] { }.XmlDocumentation())
						.XmlDocumentationAdd(
							XmlDocumentationExtensions.XmlDocumentationElement("SnmpAssetDataCollector").XmlDocumentationAdd(
								new XElement("Comment","Post a Ipp GetJobAttribute to the printer to see if printer will return a valid response." +
									"Try in this order: " +
									"  ipp://hostname/" +
									"  ipps://hostname/" +
									"  ipps://hostname:443/" +
									"  ipp://hostname/ipp/print/"))));
	}
}

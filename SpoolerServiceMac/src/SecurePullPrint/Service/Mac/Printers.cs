/*
 * Manages this service's macOS print queues by running lpadmin to create and delete them and
 * lpstat to find them. GetPrinters parses `lpstat -v` lines into PrinterInfo objects and filters
 * them by device-URI kind, and every lookup, existence check and DirectPrint detection is built on
 * it. The secure queue's device URI depends on settings (cloud IPPS, local IPP or the delivery
 * port). DirectPrint queues carry their DirectPrinter as a Base64 JSON tag on the delivery-port
 * URI. Queue names pass through SanitizeQueueName before use, and names, descriptions, URIs and
 * PPD paths given to lpadmin and lpstat are wrapped by QuoteArgument.
 */
using Newtonsoft.Json;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SecurePullPrint.Service.Mac
{
	public partial class Printers : IPrinters
	{
		/// <summary>
		/// Static, so one lock is shared by every Printers instance. Only the private CreateQueue
		/// overload takes it.
		/// </summary>
		private static object lockObj = new object();

		/// <summary>
		/// Zero means no port has been chosen yet. IppPort caches the first nonzero result here.
		/// </summary>
		private int _ippPort;

		/// <summary>
		/// Matches `lpstat -v` lines of the form "device for NAME: URI". The name stops at
		/// whitespace, and the URI is the rest of the line.
		/// </summary>
		private static Regex PrinterNameAndDeviceUriPattern = new Regex("device for (?<name>\\S+): (?<uri>.+)");

		public bool IsPrintQueueInstalled
		{
			get
			{
				return GetInstalledSecurePrintQueueInfo() != null;
			}
		}

		public int IppPort
		{
			get
			{
				// The first read asks FindAvailablePort starting from 6631, and later reads reuse
				// that result. A result of 0 makes the next read ask again.
				if (_ippPort == 0)
				{
					_ippPort = ServiceLocator.Services.FindAvailablePort(6631);
				}
				return _ippPort;
			}
		}

		public string IppUrl => $"ipp://127.0.0.1:{IppPort}/ipp/print/SecurePrinter";

		public string SdpUrl => "paagent://SecureDeliveryPort";

		public PrinterPortType PrinterPortType => PrinterPortType.SecureDeliveryPort;

		/// <summary>
		/// Installs the secure queue only when no queue of the currently configured kind exists.
		/// Every exception is logged here and not rethrown, so callers never see a failure.
		/// </summary>
		public void CreateQueue()
		{
			Logger.Log("[Printers.CreateQueue] ...");
			try
			{
				if (IsPrintQueueInstalled)
				{
					Logger.Log("[Printers.CreateQueue] Printer already exists");
					return;
				}
				// LocalConfig.Save stores an unset name as "": that too means the default name.
				(string sanitizedName, string displayName) = SanitizeQueueName(string.IsNullOrEmpty(LocalConfig.Current.SecurePrinterName) ? MacBranding.SecurePrinterName : LocalConfig.Current.SecurePrinterName);
				// The same flag picks the IPP Everywhere PPD here and the cloud URI inside
				// GetDeviceUri, so driver and URI always agree.
				bool cloudIppQueue = IsCloudIppQueueCreationEnabled();
				string queueUrl = GetDeviceUri();
				CreateOrUpdateQueue(sanitizedName, displayName, queueUrl, cloudIppQueue);
			}
			catch (Exception ex)
			{
				if (!MainClass.IsServiceRunning)
				{
					Logger.Log("[Printers.CreateQueue] Thread aborted, service being rebooted");
				}
				Logger.LogError(ex, "[Printers.CreateQueue] Exception caught while installing queue - " + ex.Message);
			}
		}

		/// <summary>
		/// Holding the lock across the existence check and lpadmin stops two concurrent callers
		/// from both passing the check. The method returns false, without running lpadmin, when a
		/// queue with that name exists in any letter case.
		/// </summary>
		private bool CreateQueue(string queueName, string queueDesc, string deviceUrl, bool useIppEverywhereDriver)
		{
			lock (lockObj)
			{
				if (QueueExists(queueName))
				{
					Logger.Log("[Printers.CreateQueue] Queue '" + queueName + "' already exists.");
					return false;
				}
				return CreateOrUpdateQueue(queueName, queueDesc, deviceUrl, useIppEverywhereDriver);
			}
		}

		/// <summary>
		/// Runs a single lpadmin command: -p names the queue, -D sets the description, -E enables
		/// it, -v sets the device URI and -P sets the PPD. The options turn off IPP and SNMP supply
		/// polling and sharing. Any exception from ExecuteCmd propagates to the caller.
		/// </summary>
		private bool CreateOrUpdateQueue(string queueName, string queueDesc, string deviceUrl, bool useIppEverywhereDriver)
		{
			Logger.Log("[Printers.CreateOrUpdateQueue] Creating Printer " + queueName);
			string ppd = null;
			if (useIppEverywhereDriver)
			{
				ppd = KeyValueStorage.BaseInstallPath + "/GarnoDor/PrinterDrivers/ippeve.ppd";
			}
			else
			{
				// The driver script runs before the PPD is chosen. When IsMacYosemite is true, the
				// system's generic PPD is used instead of the installed one.
				InstallDriver();
				ppd = (MacHelper.IsMacYosemite() ? "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/PrintCore.framework/Resources/Generic.ppd" : (KeyValueStorage.BaseInstallPath + "/GarnoDor/PrinterDrivers/EvritroSecurePrinter.ppd"));
			}
			string printerOptions = "-o cupsIPPSupplies=false -o printer-is-shared=false -o cupsSNMPSupplies=false";
			string command = "/usr/sbin/lpadmin";
			string commandLineArgs = "-p " + QuoteArgument(queueName) + " -D " + QuoteArgument(queueDesc) + " -E -v " + QuoteArgument(deviceUrl) + " " + printerOptions + " -P " + QuoteArgument(ppd);
			Logger.Log("[Printers.CreateOrUpdateQueue] Running command: '" + command + " " + commandLineArgs + "'");
			MacHelper.ExecuteCmd(command, commandLineArgs);
			Logger.Log("[Printers.CreateOrUpdateQueue] Printer '" + queueName + "' was created successfully");
			return true;
		}

		private void InstallDriver()
		{
			try
			{
				Logger.Log("[Printers.InstallDriver] Installing Driver");
				string filepath = KeyValueStorage.BaseInstallPath + "/GarnoDor/PrinterDrivers/install_driver.sh";
				// The script path is wrapped in double quotes so spaces in the install path
				// survive. A failure is logged and rethrown, which aborts queue creation.
				MacHelper.ExecuteCmdResult result = MacHelper.ExecuteCmd("/bin/bash", "\"" + filepath + "\"");
				Logger.Log($"[Printers.InstallDriver] {result}");
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "[Printers.CreateQueue] Exception caught while installing driver - " + ex.Message);
				throw;
			}
		}

		public void RemoveQueues()
		{
			Logger.Log("[Printers.RemoveQueues] Removing the Secure Pull Print queues...");
			// Collects queues of all three URI kinds regardless of current settings, including
			// DirectPrint queues, since those use the delivery-port URI. dontThrow lets one failed
			// delete leave the rest to run.
			foreach (PrinterInfo item in GetSdpSecurePrinters().Concat(GetCloudIppsSecurePrinters()).Concat(GetIppSecurePrinters()))
			{
				DeletePrinter(item.Name, true);
			}
		}

		public bool CreateDirectPrintQueue(DirectPrinter printer)
		{
			// A null printer or a blank QueueName is rejected before anything else runs.
			if (string.IsNullOrWhiteSpace(printer?.QueueName))
			{
				throw new ArgumentException("printer");
			}
			(string sanitizedName, string displayName) = SanitizeQueueName(printer.QueueName);
			// The sanitized name is written back before serialization, so the tag stores the
			// sanitized QueueName together with the DisplayName.
			printer.QueueName = sanitizedName;
			printer.DisplayName = displayName;
			string queueUrl = GetDirectPrintDeviceUri(printer);
			return CreateQueue(printer.QueueName, displayName, queueUrl, false);
		}

		public bool DeleteDirectPrintQueue(string queueName)
		{
			// The name is sanitized the same way as at creation, so callers may pass the original
			// name. A queue that is not DirectPrint is left in place, and an exception is raised
			// instead.
			string sanitizedName = SanitizeQueueName(queueName).sanitizedName;
			if (!QueueExists(sanitizedName))
			{
				Logger.Log("[Printer.DeleteDirectPrintQueue] Print queue already gone - '" + queueName + "'");
				return false;
			}
			DirectPrinter directPrint = DetectDirectPrint(sanitizedName);
			if (directPrint == null)
			{
				throw new InvalidOperationException("Not a DirectPrint queue - " + sanitizedName);
			}
			DeletePrinter(sanitizedName);
			return true;
		}

		public DirectPrinter[] ListDirectPrintQueues()
		{
			// Runs DetectDirectPrint, and so another lpstat call, for each delivery-port queue.
			// Entries that are null or have an empty QueueName are dropped, which removes the
			// plain secure queue.
			return (from x in GetSdpSecurePrinters().Select((PrinterInfo pi) => DetectDirectPrint(pi.Name))
				where !string.IsNullOrEmpty(x?.QueueName)
				select x).ToArray();
		}

		/// <summary>
		/// Returns null when no queue has the sanitized name or its URI has no usable tag. A
		/// non-empty decoded QueueName is replaced by the caller's argument: "Floor 2" is looked up
		/// as "Floor2" but returned as "Floor 2".
		/// </summary>
		public DirectPrinter DetectDirectPrint(string queueName)
		{
			string sanitizedName = SanitizeQueueName(queueName).sanitizedName;
			DirectPrinter directPrinter = GetPrinters((PrinterInfo pi) => string.Equals(pi.Name, sanitizedName, StringComparison.OrdinalIgnoreCase)).Select((PrinterInfo pi) => pi.GetDirectPrinterAttached()).FirstOrDefault();
			if (!string.IsNullOrEmpty(directPrinter?.QueueName))
			{
				directPrinter.QueueName = queueName;
			}
			return directPrinter;
		}

		private string GetDeviceUri()
		{
			if (IsCloudIppQueueCreationEnabled())
			{
				string queueName = "garnodor-secure-printer";
				string customerId = ServiceLocator.SecurePrintService.Identity.CustomerId;
				if (!ServiceLocator.Registry.PublicApis.TryGetValue("IppApi", out var ippApiUrl))
				{
					Logger.LogError("[Printers.GetDeviceUri] No IppApi entry found in PublicApis. Try using GarnoDorSrApi hostname...");
					string hostFromGarnoDorSrApi = TryGetCloudServerHostname();
					if (hostFromGarnoDorSrApi == null)
					{
						// Reached when neither API entry exists. The public CreateQueue catches
						// this exception and logs it.
						throw new InvalidOperationException("Failed to get device uri for printer operation.");
					}
					// Falls back to the IPPS endpoint on port 443 of the GarnoDorSrApi host.
					ippApiUrl = "ipps://" + hostFromGarnoDorSrApi + ":443/ipp";
				}
				ippApiUrl = ippApiUrl.TrimEnd('/');
				return "paagent:evritro-" + ippApiUrl + "/print/" + customerId + "/" + queueName;
			}
			if (PrinterPortType != PrinterPortType.SecureDeliveryPort)
			{
				return IppUrl;
			}
			return SdpUrl;
		}

		private string GetDirectPrintDeviceUri(DirectPrinter directPrinter)
		{
			// DirectPrint needs the delivery-port URI, because its data travels in that URI's
			// query string.
			if (PrinterPortType != PrinterPortType.SecureDeliveryPort)
			{
				throw new NotSupportedException("Only SecureDeliveryPort supports DirectPrint");
			}
			// The tag is Base64 of the UTF-8 JSON. PrinterInfo.GetDirectPrinterAttached reverses
			// it and keeps the '=' padding, because it splits each pair only at the first '='.
			string serializedDirectPrint = JsonConvert.SerializeObject(directPrinter);
			string base64EncodedTag = Convert.ToBase64String(Encoding.UTF8.GetBytes(serializedDirectPrint));
			return SdpUrl + "/?tag=" + base64EncodedTag;
		}

		private string TryGetCloudServerHostname()
		{
			try
			{
				if (ServiceLocator.Registry.PublicApis.TryGetValue("GarnoDorSrApi", out var garnoDorSrApiUrl))
				{
					// UriBuilder also accepts a bare host. Any parse exception is caught below,
					// and null is returned.
					return new UriBuilder(garnoDorSrApiUrl).Host;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "[Printers.TryGetCloudServerHostname] Exception caught '" + ex.Message + "', ignored.");
			}
			return null;
		}

		/// <summary>
		/// With dontThrow, a failed lpadmin -x is logged and skipped. Otherwise the exception
		/// reaches the caller.
		/// </summary>
		private void DeletePrinter(string printerName, bool dontThrow = false)
		{
			try
			{
				Logger.Log("[Printers.DeletePrinter] Deleting the printer '" + printerName + "'");
				MacHelper.ExecuteCmd("/usr/sbin/lpadmin", "-x " + QuoteArgument(printerName));
				Logger.Log("[Printers.DeletePrinter] Printer '" + printerName + "' was deleted successfully");
			}
			catch (Exception ex)
			{
				if (dontThrow)
				{
					Logger.LogError(ex, "[Printers.DeletePrinter] Exception caught while deleting print queue '" + printerName + "' - " + ex.Message);
				}
				else
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Which kind of queue counts as the secure queue depends on settings. On the delivery
		/// port, queues that DetectDirectPrint reports as DirectPrint are skipped, so a DirectPrint
		/// queue is never returned. The AdAuth combination is only logged.
		/// </summary>
		public PrintQueueInfo GetInstalledSecurePrintQueueInfo()
		{
			PrinterInfo pi = null;
			if (IsCloudIppQueueCreationEnabled())
			{
				pi = GetCloudIppsSecurePrinters().FirstOrDefault();
				Logger.Log("[Printers.GetInstalledSecurePrintQueueInfo] Detecting CloudIppsSecurePrinters");
				if (IsAdAuthEnabled())
				{
					Logger.LogError("[Printers.GetInstalledSecurePrintQueueInfo] Unsupported combination of MacOs+AdAuth+CloudIppQueue detected.");
				}
			}
			else if (PrinterPortType == PrinterPortType.SecureDeliveryPort)
			{
				pi = GetSdpSecurePrinters().FirstOrDefault((PrinterInfo sdpPrinter) => DetectDirectPrint(sdpPrinter.Name) == null);
				Logger.Log("[Printers.GetInstalledSecurePrintQueueInfo] Detecting SdpSecurePrinters");
			}
			else if (PrinterPortType == PrinterPortType.Ipp)
			{
				pi = GetIppSecurePrinters().FirstOrDefault();
				Logger.Log("[Printers.GetInstalledSecurePrintQueueInfo] Detecting IppSecurePrinters");
			}
			if (pi != null)
			{
				return new PrintQueueInfo
				{
					Name = pi.Name,
					Description = pi.Description
				};
			}
			return null;
		}

		/// <summary>
		/// A null service, settings manager or settings object reads as disabled. Only an explicit
		/// true enables cloud queues.
		/// </summary>
		private bool IsCloudIppQueueCreationEnabled()
		{
			ISecurePrintService securePrintService = ServiceLocator.SecurePrintService;
			if (securePrintService == null)
			{
				return false;
			}
			bool? cloudIppQueueCreationEnabled = securePrintService.SettingsManager?.Settings?.SecureReleaseSettings.CloudIppQueueCreationEnabled;
			return cloudIppQueueCreationEnabled == true;
		}

		/// <summary>
		/// Returns true only when the provider is Device and email authentication is explicitly
		/// false. A null anywhere along the chain gives false.
		/// </summary>
		private bool IsAdAuthEnabled()
		{
			ISecurePrintService securePrintService = ServiceLocator.SecurePrintService;
			bool isDeviceProvider;
			if (securePrintService == null)
			{
				isDeviceProvider = false;
			}
			else
			{
				AuthenticationProvider? authProvider = securePrintService.SettingsManager?.Settings?.SecureReleaseSettings.AuthenticationProvider;
				isDeviceProvider = authProvider == AuthenticationProvider.Device;
			}
			if (isDeviceProvider)
			{
				ISecurePrintService securePrintService2 = ServiceLocator.SecurePrintService;
				if (securePrintService2 == null)
				{
					return false;
				}
				bool? emailAuthenticationEnabled = securePrintService2.SettingsManager?.Settings?.SecureReleaseSettings.EmailAuthenticationEnabled;
				return emailAuthenticationEnabled == false;
			}
			return false;
		}

		private IEnumerable<PrinterInfo> GetSdpSecurePrinters()
		{
			return GetPrinters((PrinterInfo pi) => pi.IsSecureDeliveryPortPrinter(), "SecureDeliveryPort");
		}

		private IEnumerable<PrinterInfo> GetIppSecurePrinters()
		{
			return GetPrinters((PrinterInfo pi) => pi.IsLocalHostedIppPrinter(), "LocalHostedIpp");
		}

		private IEnumerable<PrinterInfo> GetCloudIppsSecurePrinters()
		{
			return GetPrinters((PrinterInfo pi) => pi.IsCloudIppsPrinter(), "CloudIpps");
		}

		/// <summary>
		/// The CUPS name drops '?', whitespace, '/', '#', '\\' and both quote kinds, while the
		/// display name drops only double quotes. For example, Floor 2 "A" gives Floor2A and Floor
		/// 2 A. Input that is empty after sanitizing throws ArgumentException.
		/// </summary>
		private static (string sanitizedName, string displayName) SanitizeQueueName(string queueName)
		{
			string sanitized = Regex.Replace(queueName, "[\\?\\s/#\\\\\"']", "");
			string displayName = queueName.Replace("\"", "");
			if (sanitized.Length == 0)
			{
				throw new ArgumentException("Invalid printer name " + queueName + " - sanitized to blank.");
			}
			return (sanitizedName: sanitized, displayName: displayName);
		}

		/// <summary>
		/// Takes the first `lpstat -l -p` line containing "Description:" and returns the trimmed
		/// text after its first colon. It returns null on no such line or on any failure.
		/// </summary>
		private static string GetDescriptionNoThrow(string printerName)
		{
			try
			{
				string descriptionLine = MacHelper.ExecuteCmd("/usr/bin/lpstat", "-l -p " + QuoteArgument(printerName)).StdOut.Split('\n').FirstOrDefault((string line) => line.Contains("Description:"));
				if (descriptionLine == null)
				{
					return null;
				}
				return descriptionLine.Remove(0, descriptionLine.IndexOf(":", StringComparison.Ordinal) + 1).Trim();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("[Printer.GetDescriptionNoThrow] Omit exception " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// An iterator, so `lpstat -v` runs when enumeration starts and again on every
		/// re-enumeration, each time reflecting the current queues. The description costs one extra
		/// lpstat call per matching queue only.
		/// </summary>
		private static IEnumerable<PrinterInfo> GetPrinters(Predicate<PrinterInfo> predicate, string printerTypeForLogging = null)
		{
			MacHelper.ExecuteCmdResult execResult = MacHelper.ExecuteCmd("/usr/bin/lpstat", "-v", -1, true, true);
			foreach (string line in (execResult.StdOut ?? "").Split('\n'))
			{
				Match m = PrinterNameAndDeviceUriPattern.Match(line);
				if (m.Success)
				{
					string printerName = m.Groups["name"].Value;
					string deviceUri = m.Groups["uri"].Value;
					PrinterInfo printerInfo = new PrinterInfo
					{
						Name = printerName,
						Uri = deviceUri
					};
					if (predicate(printerInfo))
					{
						printerInfo.Description = GetDescriptionNoThrow(printerName);
						if (printerTypeForLogging != null)
						{
							Logger.Log("[Printer.GetPrinters] Found " + printerTypeForLogging + " printer " + printerName + " " + deviceUri);
						}
						yield return printerInfo;
					}
				}
			}
		}

		/// <summary>
		/// Backslashes are kept literal except before a double quote, where they are doubled plus
		/// one escape, and at the end, where they are doubled before the closing quote. For
		/// example, a\"b becomes "a\\\"b", ab\ becomes "ab\\", and null becomes "".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value ?? "")
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', backslashes);
				}
				sb.Append(c);
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// Compares names case-insensitively and runs a fresh `lpstat -v` on each call.
		/// </summary>
		private static bool QueueExists(string sanitizedQueueName)
		{
			return GetPrinters((PrinterInfo pi) => string.Equals(pi.Name, sanitizedQueueName, StringComparison.OrdinalIgnoreCase)).Any();
		}
	}
}

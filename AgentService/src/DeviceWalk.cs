using System;
using System.IO;
using System.Net;
using System.Threading;

using ElteLix.AssetManagement.Library.Networking;
using ElteLix.AssetManagement.Library.Simulator;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.AssetManagement.Library.WebCrawl;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;


namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// An <see cref="ITaskActionExecutionHandler"/> class that processes the "remote device walk."
	/// </summary>
	internal sealed class DeviceWalk: ITaskActionExecutionHandler
	{
		#region Public Fields

		/// <summary>
		/// The remote task name handled by this class.
		/// </summary>
		public const String TaskName = "RemoteDeviceWalk";


		#endregion


		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="DeviceWalk"/>.
		/// </summary>
		/// <param name="agentService">
		/// The <see cref="ManagedPrintAgentService"/> instance that creates this class.
		/// </param>
		public DeviceWalk(IAgentService agentService)
		{
			AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
		}


		#endregion


		#region Private Properties

		/// <summary>
		/// Gets the <see cref="IAgentService"/> instance.
		/// </summary>
		private IAgentService AgentService
		{
			get;
		}


		#endregion


		#region Public Methods, ITaskActionExecutionHandler

		/// <summary>
		/// Executes this task action.
		/// </summary>
		/// <param name="configuration">
		/// Parameters related to executing the action, which vary by the action. Errors should be thrown
		/// if the type or content of this argument is unexpected.
		/// </param>
		/// <param name="cancellationTokenSource">
		/// The <see cref="CancellationTokenSource"/> indicating the operation timeout.
		/// </param>
		public void Execute(Object configuration, CancellationTokenSource cancellationTokenSource)
		{
			// A null or wrongly typed configuration is rejected before any address is walked.
			RemoteDeviceWalkConfiguration config = configuration as RemoteDeviceWalkConfiguration;
			if (config is null)
			{
				throw new Exception("DeviceWalkConfiguration is required");
			}

			// Missing arrays become empty so the loop below simply does nothing instead of
			// throwing.
			config.NetworkAddresses ??= Array.Empty<String>();
			config.Correlation ??= Array.Empty<String>();

			BaseSnmpSettings snmpSettings = GetSnmpSettings(config);
			BaseWebCrawlerSettings webSettings = GetWebCrawlerSettings(config);

			// Addresses and correlation ids are paired by position; when fewer ids than addresses
			// are given, the remaining uploads carry an empty correlation id, and extra ids are
			// ignored.
			System.Collections.IEnumerator addressEnumerator = config.NetworkAddresses.GetEnumerator();
			System.Collections.IEnumerator correlationEnumerator = config.Correlation.GetEnumerator();
			while (addressEnumerator.MoveNext())
			{
				String hostName = (String)addressEnumerator.Current;
				String correlationGuid = "";
				if (correlationEnumerator.MoveNext())
				{
					correlationGuid = (String)correlationEnumerator.Current;
				}

				// Each host is handled in its own try block so one bad address or failed walk is
				// logged and the loop moves on to the next host.
				try
				{
					if (!NetworkHelper.TryResolveHostnameToIPAddress(hostName, out IPAddress ipAddress))
					{
						throw new Exception("Not a valid Hostname or IP address:" + hostName); ;
					}

					using (MemoryStream output = new MemoryStream())
					{
						WebCrawlConfig webCrawlConfig = new WebCrawlConfig();
						// The walk writes into the memory stream, so the whole result for one host
						// is held in memory before upload; 10_000 is passed as a fixed value
						// alongside the configured ports and community.
						Utils.DeviceWalk(output, ipAddress, snmpSettings.DefaultPort, webSettings.Port, 
							snmpSettings.DefaultCommunity, 10_000, webCrawlConfig, cancellationTokenSource);

						// The stream must be rewound after writing, otherwise the upload would
						// read from the end and send nothing.
						output.Seek(0, SeekOrigin.Begin);

						// The host name as given, not the resolved address, names the uploaded
						// file, e.g. "printer7" gives "printer7.zip".
						String filename = hostName + ".zip";

						IMetersAndAlertsService proxy = AgentService.ChannelManager.GetChannel();
						proxy.UploadData(AgentService.Registration.AgentGuid, correlationGuid, "DeviceWalk", filename, output);
						Logger.Log("[DeviceWalk.UploadData] Successfully uploaded file '{0}' to Server", filename);
						// The channel is returned to the pool only after a successful upload; on
						// an exception it is not pooled.
						AgentService.ChannelManager.PoolChannel(proxy);
					}
				}
				catch (OperationCanceledException)
				{
					Logger.Log("[DeviceWalk.Execute] Operation Cancelled.");
					break;
				}
				catch (Exception ex)
				{
					Logger.LogError("[DeviceWalk.Execute] Failed Device walk ({0}) with error:{1}", hostName, ex.Message);
				}
			}
		}


		#endregion

		#region Private Methods

		/// <summary>
		/// Gets the <see cref="BaseSnmpSettings"/> to use for the SNMP requests. If none were provided
		/// in the configuration, the default settings are used.
		/// </summary>
		/// <param name="config">
		/// The <see cref="RemoteDeviceWalkConfiguration"/> for this task.
		/// </param>
		/// <returns>
		/// The <see cref="BaseSnmpSettings"/> to use for SNMP requests.
		/// </returns>
		private static BaseSnmpSettings GetSnmpSettings(RemoteDeviceWalkConfiguration config)
		{
			// Settings supplied by the server are used as a whole; defaults apply only when the
			// section is absent.
			BaseSnmpSettings snmp = config.Snmp;
			if(snmp is null)
			{
				snmp = new BaseSnmpSettings()
				{
					DefaultCommunity = AssetManagement.Configuration
						.AssetManagementConfiguration.DefaultSnmpCommunity,
					DefaultPort = AssetManagement.Configuration
						.AssetManagementConfiguration.DefaultSnmpPort
				};
			}

			return snmp;
		}

		/// <summary>
		/// Gets the <see cref="BaseWebCrawlerSettings"/> to use for the Web crawling requests. If none
		/// were provided in the configuration, the default settings are used.
		/// </summary>
		/// <param name="config">
		/// The <see cref="RemoteDeviceWalkConfiguration"/> for this task.
		/// </param>
		/// <returns>
		/// The <see cref="BaseWebCrawlerSettings"/> to use for Web crawling requests.
		/// </returns>
		private static BaseWebCrawlerSettings GetWebCrawlerSettings(RemoteDeviceWalkConfiguration config)
		{
			BaseWebCrawlerSettings web = config.Web;
			if (web is null)
			{
				web = new BaseWebCrawlerSettings()
				{
					Timeout = AssetManagement.Configuration.AssetManagementConfiguration.DefaultWebTimeout,
					Port = AssetManagement.Configuration.AssetManagementConfiguration.DefaultWebPort
				};
			}

			return web;
		}


		#endregion
	}
}

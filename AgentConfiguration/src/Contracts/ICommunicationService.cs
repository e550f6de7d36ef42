/*
 * Declares the disposable service a view model uses to reach the server and the local service. It
 * covers testing a server URI with a proxy setting and a certificate choice, restarting the
 * service, and reading proxy defaults. It also covers refreshing configuration, the next polling
 * time and the server application path.
 */
using System;
using System.Configuration;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration;
using Newtonsoft.Json;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using AgentConfiguration = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using System.Windows.Interop;
using System.Windows.Controls;
using Caliburn.Micro;
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
	internal interface ICommunicationService : IDisposable
	{
		/// <summary>
		/// Returns whether the test passed and gives a readable description of the outcome through
		/// the out parameter.
		/// </summary>
		bool TestServerUri(string uri, bool enforceCertValidation, AgentConfiguration.ProxySetting setting, out string testResultDesc);
		void RestartMPSService();
		AgentConfiguration.ProxySetting GetDefaultProxySetting(string uri);
		bool RefreshConfiguration(out string desc);
		DateTime GetNextConfigPollingTime();
		string GetServerAppPath();
	}
}

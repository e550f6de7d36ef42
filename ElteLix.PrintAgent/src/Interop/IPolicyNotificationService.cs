/*
 * COM dual interface that tells a user about a policy or authentication prompt on a job and hands
 * back the answer through out parameters.
 */
using System;

using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Interface for Policy service through <see cref="IPrintAgentInterop"/>.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("D743F31A-48A1-4B1F-ACA0-F23CE57C5932")]
	public interface IPolicyNotificationService
	{
		void SendPolicyNotification(string user, string domain, string jobId, string notificationXml, out bool cancel);

		/// <summary>
		/// The user's supplied id and password come back as out strings.
		/// </summary>
		void SendAuthenticationNotification(string user, string domain, string jobId, string authenticationXml, out string userSuppliedId, out string password);
	}
}

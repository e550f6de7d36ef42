using Newtonsoft.Json.Linq;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Holds pending policy and authentication notifications and the users' responses to them.
	/// </summary>
	public interface IPolicyNotificationStore
	{
		/// <summary>
		/// Entries are keyed by the jobId, user and domain triple; the same triple is used to store
		/// the response.
		/// </summary>
		JObject GetNotificationDetails(string jobId, string user, string domain);

		void SetNotificationResponse(string jobId, string user, string domain, bool cancel);

		/// <summary>
		/// Authentication details use the same key triple as policy notifications.
		/// </summary>
		JObject GetAuthenticationDetails(string jobId, string user, string domain);

		void SetAuthenticationResponse(string jobId, string user, string domain, string userSuppliedId, string password);
	}
}

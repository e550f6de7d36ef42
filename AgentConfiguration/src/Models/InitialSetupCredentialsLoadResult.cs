/*
 * Lists outcomes of loading initial setup credentials, including missing or rejected passwords.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models
{
	public enum InitialSetupCredentialsLoadResult
	{
		Loaded,
		NotFound,
		PasswordNeeded,
		PasswordFailed,
	}
}

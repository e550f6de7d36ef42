/*
 * Defines the messages passed between the configuration screens: busy state with a prompt,
 * configuration required or done, registration with a customer name, and a shutdown request.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events
{
	public class BusyEvent
	{
		public bool IsBusy { get; }

		public string BusyPrompt { get; }

		public BusyEvent(bool isBusy, string busyPrompt = "Please Wait...")
		{
			IsBusy = isBusy;
			BusyPrompt = busyPrompt;
		}
	}

	public class ConfigurationRequiredEvent
	{

	}

	public class ConfigurationDoneEvent
	{
		public bool ConnectionTestSucceeded { get; set; }
	}

	public class RegisterEvent
	{
		public string CustomerName { get; }
		public RegisterEvent(string customerName)
		{
			CustomerName = customerName;
		}
	}

	public class RequestingShutDownEvent
	{

	}
}

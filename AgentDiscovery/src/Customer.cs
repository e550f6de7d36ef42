/*
 * Plain data holder pairing a customer's name with its identifier.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	public class Customer {
		public string Name { get; set; }
		public string Id { get; set; }
	}
}

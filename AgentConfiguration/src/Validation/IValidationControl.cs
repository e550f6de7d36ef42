/*
 * Declares validation options a control exposes: validating while disabled and a guard property
 * name.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
	public interface IValidationControl
	{
		bool ValidateWhileDisabled { get; set; }
		string GuardProperty { get; set; }
	}
}

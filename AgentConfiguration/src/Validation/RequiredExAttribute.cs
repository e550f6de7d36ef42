/*
 * Adds the IValidationControl settings ValidateWhileDisabled and GuardProperty to the standard
 * required check, so a required property can carry them.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class RequiredExAttribute : RequiredAttribute, IValidationControl
    {
        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    /// <summary>
    /// Simple Regular Expression validation for a domain qualified name.
    /// Allows emptiness.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DomainValidator : RegularExpressionAttribute, IValidationControl
    {
        /// <summary>
        /// Requires a backslash between two lowercase parts, e.g. "corp\svc.print". Matching is
        /// case-sensitive, so uppercase fails.
        /// </summary>
        public DomainValidator() :
            base(@"^[a-z][a-z0-9+-]*\\[a-z]+(\.[a-z0-9+-]+)*$")
        { }

        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

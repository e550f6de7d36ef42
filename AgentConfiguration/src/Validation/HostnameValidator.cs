using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    /// <summary>
    /// Test validation of a hostname
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class HostnameValidator : ValidationAttribute, IValidationControl
    {
        /// <summary>
        /// Null becomes empty, which gives Unknown and fails. DNS names and IPv4 or IPv6 addresses
        /// pass.
        /// </summary>
        public override bool IsValid(object value)
        {
            // CheckHostName works on a uri or host, so just try as a host.
            return Uri.CheckHostName(value as string ?? string.Empty) != UriHostNameType.Unknown;
        }

        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

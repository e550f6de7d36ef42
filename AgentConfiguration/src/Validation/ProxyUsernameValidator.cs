using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    /// <summary>
    /// The proxy username is required under certain top-level conditions, so will only be validated if
    /// 1. Use a Proxy is true, and
    /// 2. Use Custom Proxy is true, and
    /// 3. Use Default Credentials is true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ProxyUsernameValidator : ValidationAttribute, IValidationControl
    {
        /// <summary>
        /// IsValid itself checks only the value. Null, empty and whitespace-only usernames fail.
        /// </summary>
        public override bool IsValid(object value)
        { 
            return !string.IsNullOrWhiteSpace(value as string ?? string.Empty);
        }

        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

/*
 * Treats a value as a valid server URL when CommunicationService.GetMPSServerAppFullPath, given
 * that value and the fixed name "dummy", returns a non-empty path.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ServerUrlValidationAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            return !string.IsNullOrEmpty(CommunicationService.GetMPSServerAppFullPath(value as string, "dummy"));
        }
    }
}

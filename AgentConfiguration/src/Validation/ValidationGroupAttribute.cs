/*
 * Tags a member with a validation group name and a flag for whether it counts in errors
 * validation; a new instance starts in group "Default" with the flag on, and both can be changed
 * afterwards.
 */
using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    public class ValidationGroupAttribute : Attribute
    {
        public ValidationGroupAttribute()
        {
            GroupName = DefaultGroupName;

            IncludeInErrorsValidation = true;
        }

        public const string DefaultGroupName = "Default";

        public string GroupName { get; set; }

        public bool IncludeInErrorsValidation { get; set; }

        public override string ToString()
        {
            return "ValidationGroup - " + GroupName;
        }
    }
}

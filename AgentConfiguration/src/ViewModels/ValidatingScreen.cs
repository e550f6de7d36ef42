using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
    /// <summary>
    /// A screen that validates its properties through their data-annotation attributes
    /// (IDataErrorInfo). An attribute that implements IValidationControl with a GuardProperty is
    /// skipped while that bool property is false, unless ValidateWhileDisabled is set. Properties
    /// without a ValidationGroupAttribute belong to the default group.
    /// </summary>
    public abstract class ValidatingScreen<T> : Screen, IDataErrorInfo where T : ValidatingScreen<T>
    {
        private static readonly PropertyInfo[] ValidatedProperties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttributes(typeof(ValidationAttribute), true).Length > 0)
            .ToArray();

        public string this[string columnName]
        {
            get
            {
                var property = typeof(T).GetProperty(columnName, BindingFlags.Public | BindingFlags.Instance);
                return property == null ? null : GetErrors(property).FirstOrDefault();
            }
        }

        /// <summary>All errors of the properties whose group is included in errors validation.</summary>
        public string Error
        {
            get
            {
                var errors = ValidatedProperties
                    .Where(p => GetGroup(p).IncludeInErrorsValidation)
                    .SelectMany(GetErrors)
                    .ToArray();
                return errors.Length == 0 ? string.Empty : string.Join(Environment.NewLine, errors);
            }
        }

        /// <summary>True when a property of one of the groups (all groups when none given) has an error.</summary>
        public bool HasErrorsByGroup(params string[] groupNames)
        {
            return ValidatedProperties
                .Where(p => groupNames.Length == 0 || groupNames.Contains(GetGroup(p).GroupName))
                .Any(p => GetErrors(p).Any());
        }

        private static ValidationGroupAttribute GetGroup(PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(ValidationGroupAttribute), true).OfType<ValidationGroupAttribute>().FirstOrDefault()
                ?? new ValidationGroupAttribute();
        }

        private IEnumerable<string> GetErrors(PropertyInfo property)
        {
            var value = property.GetValue(this, null);
            foreach (ValidationAttribute attribute in property.GetCustomAttributes(typeof(ValidationAttribute), true))
            {
                var control = attribute as IValidationControl;
                if (control != null && !control.ValidateWhileDisabled && !string.IsNullOrEmpty(control.GuardProperty)
                    && !(bool)typeof(T).GetProperty(control.GuardProperty).GetValue(this, null))
                {
                    continue;
                }

                if (!attribute.IsValid(value))
                {
                    yield return attribute.FormatErrorMessage(property.Name);
                }
            }
        }
    }
}

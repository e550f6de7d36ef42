using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    /// <summary>
    /// Required if dependent property = target value
    /// </summary>
    public class RequiredIfAttribute : ValidationAttribute, IValidationControl
    {
        /// <summary>
        /// Stores the dependent property name and the value it must equal for the field to be
        /// required.
        /// </summary>
        public RequiredIfAttribute(string dependentProperty, object targetValue)
        {
            DependentProperty = dependentProperty;
            TargetValue = targetValue;
        }

        public string DependentProperty { get; set; }

        public object TargetValue { get; set; }

        // This is how we pass through to dependent by composing Required attribute
        private readonly RequiredAttribute innerAttribute = new RequiredAttribute();

        /// <summary>
        /// IsValid applies only the required check. DependentProperty and TargetValue are only
        /// stored by this class.
        /// </summary>
        public override bool IsValid(object value)
        {
            return innerAttribute.IsValid(value);
        }

        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

using System;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation
{
    // RangeAttribute that also supports validation control
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class RangeExAttribute : RangeAttribute, IValidationControl
    {
        /// <summary>
        /// Range bounds are compared as doubles.
        /// </summary>
        public RangeExAttribute(double start, double end) : base(start, end)
        {
        }

        /// <summary>
        /// Values that cannot be converted are retried as numeric strings; anything else fails.
        /// Null converts to 0 without throwing and is passed on to the base check.
        /// </summary>
        public override bool IsValid(object value)
        {
            try
            {
                // can we convert to decimal
                Convert.ToDouble(value);
            }
            catch 
            {
                // we can't, try parsing it as a string
                if (!double.TryParse(value as string, out double _))
                {
                    return false;
                }
            }

            // base validation
            return base.IsValid(value);
        }

        public bool ValidateWhileDisabled { get; set; }

        public string GuardProperty { get; set; }
    }
}

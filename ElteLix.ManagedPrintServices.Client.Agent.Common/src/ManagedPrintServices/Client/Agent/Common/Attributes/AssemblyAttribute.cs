using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public abstract class AssemblyAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyAttribute"/> class.
        /// </summary>
        protected AssemblyAttribute() : this(string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyAttribute"/> class.
        /// </summary>
        /// <param name="value">Value.</param>
        protected AssemblyAttribute(string value)
        {
            // The parameterless constructor stores an empty string, so Value is empty, not null,
            // for attributes built that way.
            Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; private set; }
    }
}

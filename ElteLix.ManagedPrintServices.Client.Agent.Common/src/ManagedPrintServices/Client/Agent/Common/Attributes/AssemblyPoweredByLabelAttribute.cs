using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly powered-by label attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyPoweredByLabelAttribute"/> class.
        /// </summary>
        /// <param name="poweredByLabel">PoweredBy label.</param>
        public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel)
        {
        }
    }
}

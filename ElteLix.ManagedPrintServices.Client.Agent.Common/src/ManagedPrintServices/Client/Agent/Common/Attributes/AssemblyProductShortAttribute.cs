using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly product short attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyProductShortAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyProductShortAttribute"/> class.
        /// </summary>
        /// <param name="productShort">Product short.</param>
        public AssemblyProductShortAttribute(string productShort) : base(productShort)
        {
        }
    }
}

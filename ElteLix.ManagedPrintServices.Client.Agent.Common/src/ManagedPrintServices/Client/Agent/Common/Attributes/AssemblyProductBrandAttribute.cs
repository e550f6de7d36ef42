using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly product brand attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyProductBrandAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyProductBrandAttribute"/> class.
        /// </summary>
        /// <param name="productBrand">Product brand.</param>
        public AssemblyProductBrandAttribute(string productBrand) : base(productBrand)
        {
        }
    }
}

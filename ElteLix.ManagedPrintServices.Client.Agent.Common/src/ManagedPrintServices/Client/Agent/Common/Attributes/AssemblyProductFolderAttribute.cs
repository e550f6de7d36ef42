using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly product folder attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyProductFolderAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyProductFolderAttribute"/> class.
        /// </summary>
        /// <param name="productFolder">Product folder.</param>
        public AssemblyProductFolderAttribute(string productFolder) : base(productFolder)
        {
        }
    }
}

using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly company folder attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyCompanyFolderAttribute"/> class.
        /// </summary>
        /// <param name="companyFolder">Company folder.</param>
        public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder)
        {
        }
    }
}

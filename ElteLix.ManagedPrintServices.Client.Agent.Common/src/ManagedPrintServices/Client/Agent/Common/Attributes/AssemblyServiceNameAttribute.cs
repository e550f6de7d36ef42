using System;
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes
{
    /// <summary>
    /// Assembly service name attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyServiceNameAttribute : AssemblyAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyServiceNameAttribute"/> class.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        public AssemblyServiceNameAttribute(string serviceName) : base(serviceName)
        {
        }
    }
}

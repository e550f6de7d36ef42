using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    /// <summary>
    /// Carries the Jalvitor product name as an assembly-level string value.
    /// </summary>
    public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct) {}
}

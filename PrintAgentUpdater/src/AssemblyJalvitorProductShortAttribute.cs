using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    /// <summary>
    /// Carries the short Jalvitor product name as an assembly-level string.
    /// </summary>
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort) {}
}

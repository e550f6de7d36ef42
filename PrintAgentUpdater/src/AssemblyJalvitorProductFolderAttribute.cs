using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Carries the Jalvitor product folder name as an assembly-level string.
    /// </summary>
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder) {}
}

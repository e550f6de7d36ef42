using System;

/// <summary>
/// AssemblyProductFolder implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the product folder name as the inherited Value.
    /// </summary>
    public AssemblyProductFolderAttribute(string productFolder) : base(productFolder) { }
}

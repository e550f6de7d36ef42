using System;

/// <summary>
/// AssemblyJalvitorProductFolder implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the product folder string unchanged as the inherited Value.
    /// </summary>
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder) { }
}

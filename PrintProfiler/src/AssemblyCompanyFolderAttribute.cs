using System;

/// <summary>
/// AssemblyCompanyFolder implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the folder name as the inherited Value.
    /// </summary>
    public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder) { }
}

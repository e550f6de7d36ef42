using System;

/// <summary>
/// AssemblyCompanyShortcutFolder implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the shortcut folder name as the inherited Value.
    /// </summary>
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder) { }
}

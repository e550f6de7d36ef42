/*
 * Assembly-level attribute that stores a company shortcut folder name as its string Value.
 */
using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder) {}
}

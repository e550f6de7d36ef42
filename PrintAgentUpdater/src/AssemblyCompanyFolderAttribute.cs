/*
 * Assembly-level attribute that stores a company folder name as its string Value.
 */
using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder) {}
}

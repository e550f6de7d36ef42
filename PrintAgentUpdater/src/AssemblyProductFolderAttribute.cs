/*
 * Assembly-level attribute that stores a product folder name as its string Value.
 */
using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder) : base(productFolder) {}
}

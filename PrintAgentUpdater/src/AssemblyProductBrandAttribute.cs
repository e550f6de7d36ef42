/*
 * Assembly-level attribute that stores a product brand as its string Value.
 */
using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand) : base(productBrand) {}
}

/*
 * Assembly-level attributes that each carry one string, kept in Value by the shared abstract base.
 * The sealed subclasses add no members, so the attribute type alone tells which value is meant.
 */
using System;

/// <summary>
/// Limits the attribute to assemblies. With AllowMultiple left at its default of false, each
/// derived attribute can appear at most once per assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Without an argument, Value is an empty string rather than null.
    /// </summary>
    protected AssemblyAttribute()
        : this(string.Empty)
    {
    }

    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The setter is private, so Value is fixed once the constructor has run.
    /// </summary>
    public string Value { private set; get; }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder)
        : base(companyFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder)
        : base(companyShortcutFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand)
        : base(productBrand)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder)
        : base(productFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(string productShort)
        : base(productShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(string jalvitorProduct)
        : base(jalvitorProduct)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder)
        : base(jalvitorProductFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort)
        : base(jalvitorProductShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel)
        : base(poweredByLabel)
    {
    }
}

/*
 * Defines assembly-level attributes that each hold one string. A shared abstract base stores the
 * string in a Value property that is fixed at construction. Every sealed subclass only forwards
 * its constructor argument to that base, so each distinct type marks one specific setting that
 * reflection can find and read the same way.
 */
#region AssemblyStringFolderAttribute

using System;

/// <summary>
/// With AllowMultiple left at its default of false, each attribute type can appear at most once on
/// an assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Chains to the string constructor so that Value starts as an empty string rather than null.
    /// </summary>
    protected AssemblyAttribute() : this(String.Empty)
    {
    }

    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The private setter means only the base constructors assign this value; a null passed in by a
    /// subclass is kept as null.
    /// </summary>
    public string Value { get; private set; }
}

/// <summary>
/// Each subclass repeats AttributeUsage so the assembly-only restriction is declared on every
/// concrete type.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand) : base(productBrand)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder) : base(productFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(string productShort) : base(productShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel)
    {
    }
}

#endregion

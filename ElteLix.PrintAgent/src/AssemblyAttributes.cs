/*
 * Declares assembly-level attributes that each carry one branding string, which BrandingHelper
 * reads back by attribute type. All of them derive from an abstract base that holds the string in
 * Value, and only a constructor sets it. Every derived attribute is sealed and just passes its
 * argument to the base. BrandingHelper looks each attribute up with Single(), so an assembly it
 * reads must declare that attribute exactly once, or the read throws.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Chains to the string constructor with an empty string, so Value is not null when this
    /// constructor is used.
    /// </summary>
    protected AssemblyAttribute() : this(string.Empty)
    {
    }

    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The private setter means the value is fixed once the attribute is built from its
    /// declaration.
    /// </summary>
    public string Value { get; private set; }
}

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

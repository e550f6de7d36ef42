/*
 * Defines assembly-level attributes that each carry one string, all built on an abstract base that
 * stores that string in Value. Each sealed subclass only forwards its constructor argument to the
 * base, so reading any of them means fetching the attribute from an assembly and reading Value.
 */
using System;

/// <summary>
/// With AllowMultiple left at its default of false, an assembly can carry at most one instance of
/// each of these attribute types.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Chains to the one-argument constructor with String.Empty, so an instance built this way
    /// reports an empty Value rather than null.
    /// </summary>
    protected AssemblyAttribute() : this(String.Empty) { }

    protected AssemblyAttribute(String value)
    {
        this.Value = value;
    }

    /// <summary>
    /// The private setter fixes Value once construction ends; a null passed to a subclass
    /// constructor is stored as is.
    /// </summary>
    public String Value { get; private set; }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Like every subclass below, this adds no state of its own; its argument becomes Value.
    /// </summary>
    public AssemblyCompanyFolderAttribute(String companyFolder) : base(companyFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(String companyShortcutFolder) : base(companyShortcutFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(String productBrand) : base(productBrand) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(String productFolder) : base(productFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(String productShort) : base(productShort) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(String jalvitorProduct) : base(jalvitorProduct) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(String jalvitorProductFolder) : base(jalvitorProductFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(String jalvitorProductShort) : base(jalvitorProductShort) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(String poweredByLabel) : base(poweredByLabel) { }
}

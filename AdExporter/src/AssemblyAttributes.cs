/*
 * Defines assembly-level attributes that each carry a single string value, so metadata such as
 * folder names and labels can be attached to the assembly and read back by reflection. A shared
 * abstract base holds the string, and every sealed subclass only forwards its constructor argument
 * to it. Since AllowMultiple is not set, each attribute can be applied at most once per assembly.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Chains to the string constructor with an empty string, so Value starts as empty rather than
    /// null when no argument is given; none of the shown subclasses call this overload.
    /// </summary>
    protected AssemblyAttribute() : this(string.Empty) { }

    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The private setter fixes Value once construction ends; a null passed in by a subclass is
    /// kept as null.
    /// </summary>
    public string Value { get; private set; }
}


[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand) : base(productBrand) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder) : base(productFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(string productShort) : base(productShort) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel) { }
}

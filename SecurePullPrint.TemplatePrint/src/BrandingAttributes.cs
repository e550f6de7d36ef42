using System;

/// <summary>
/// Assembly attribute for overriding the default product short name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyProductShortAttribute" /> class.
    /// </summary>
    /// <param name="productShort">
    /// The overridden short name of the product.
    /// </param>
    public AssemblyProductShortAttribute(string productShort)
        : base(productShort)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default company folder name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyCompanyShortcutFolderAttribute" /> class.
    /// </summary>
    /// <param name="companyShortcutFolder">
    /// The overridden name of the company folder.
    /// </param>
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder)
        : base(companyShortcutFolder)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default product brand name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyProductBrandAttribute" /> class.
    /// </summary>
    /// <param name="productBrand">
    /// The overridden brand name of the product.
    /// </param>
    public AssemblyProductBrandAttribute(string productBrand)
        : base(productBrand)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default product folder name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyProductFolderAttribute" /> class.
    /// </summary>
    /// <param name="productFolder">
    /// The overridden name of the product folder.
    /// </param>
    public AssemblyProductFolderAttribute(string productFolder)
        : base(productFolder)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default company folder name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyCompanyFolderAttribute" /> class.
    /// </summary>
    /// <param name="companyFolder">
    /// The overridden name of the company folder.
    /// </param>
    public AssemblyCompanyFolderAttribute(string companyFolder)
        : base(companyFolder)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default Jalvitor product short name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyJalvitorProductShortAttribute" /> class.
    /// </summary>
    /// <param name="jalvitorProductShort">
    /// The overridden name of the Jalvitor product.
    /// </param>
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort)
        : base(jalvitorProductShort)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default Jalvitor product name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyJalvitorProductAttribute" /> class.
    /// </summary>
    /// <param name="jalvitorProduct">
    /// The overridden name of the Jalvitor product.
    /// </param>
    public AssemblyJalvitorProductAttribute(string jalvitorProduct)
        : base(jalvitorProduct)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default Jalvitor product folder.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyJalvitorProductFolderAttribute" /> class.
    /// </summary>
    /// <param name="jalvitorProductFolder">
    /// The overridden name of the Jalvitor product.
    /// </param>
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder)
        : base(jalvitorProductFolder)
    {
    }
}

/// <summary>
/// Assembly attribute for overriding the default label.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyPoweredByLabelAttribute" /> class.
    /// </summary>
    /// <param name="poweredByLabel">
    /// The overridden name of the powered by label.
    /// </param>
    public AssemblyPoweredByLabelAttribute(string poweredByLabel)
        : base(poweredByLabel)
    {
    }
}

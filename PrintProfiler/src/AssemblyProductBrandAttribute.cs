using System;

/// <summary>
/// AssemblyProductBrand implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the brand string as the inherited Value.
    /// </summary>
    public AssemblyProductBrandAttribute(string productBrand) : base(productBrand) { }
}

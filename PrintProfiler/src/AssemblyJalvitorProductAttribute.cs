using System;

/// <summary>
/// AssemblyJalvitorProduct implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the product string unchanged as the inherited Value.
    /// </summary>
    public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct) { }
}

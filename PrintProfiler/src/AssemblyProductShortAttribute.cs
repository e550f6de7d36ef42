using System;

/// <summary>
/// AssemblyProductShort implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the short product name as the inherited Value.
    /// </summary>
    public AssemblyProductShortAttribute(string productShort) : base(productShort) { }
}

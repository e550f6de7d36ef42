using System;

/// <summary>
/// AssemblyJalvitorProductShort implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the short product string unchanged as the inherited Value.
    /// </summary>
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort) { }
}

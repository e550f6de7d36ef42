using System;

/// <summary>
/// AssemblyPoweredByLabel implementation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    /// <summary>
    /// Stores the label text, such as "No", as the inherited Value.
    /// </summary>
    public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel) { }
}

/*
 * Assembly-level attribute that stores a "powered by" label as its string Value.
 */
using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel) {}
}

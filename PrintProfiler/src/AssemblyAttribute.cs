using System;

/// <summary>
/// AssemblyAttribute base implmentation.  Do not alter.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// The parameterless form gives every attribute an empty Value rather than null.
    /// </summary>
    protected AssemblyAttribute() : this(String.Empty) { }

    /// <summary>
    /// Value is stored as given; null is not rejected here.
    /// </summary>
    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    public string Value { get; private set; }
}

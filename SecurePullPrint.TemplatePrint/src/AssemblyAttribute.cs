using System;

/// <summary>
/// The base class for all Assembly attributes.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyAttribute" /> class.
    /// </summary>
    protected AssemblyAttribute()
        : this(string.Empty)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyAttribute" /> class.
    /// </summary>
    /// <param name="value">
    /// The overridden value of the attribute.
    /// </param>
    protected AssemblyAttribute(string value)
    {
        this.Value = value;
    }

    /// <summary>
    /// Gets the overridden value of the attribute.
    /// </summary>
    public string Value { get; }
}

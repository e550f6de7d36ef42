using System;

// ReSharper disable CheckNamespace

[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : Attribute
{
    // Defaults to empty string to simplify testing apps without product attributes

    protected AssemblyAttribute() : this(String.Empty) {}
    /// <summary>
    /// Base for string-valued assembly attributes; a derived class only supplies the stored value.
    /// </summary>
    protected AssemblyAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// Set once at construction; the parameterless constructor leaves it as String.Empty.
    /// </summary>
    public string Value { get; private set; }
}

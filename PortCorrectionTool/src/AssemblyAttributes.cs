/*
 * Declares assembly-level attributes that each carry a single string, so text values can be
 * attached to the assembly's metadata. Every concrete attribute is sealed and only forwards its
 * constructor argument to the abstract base, which stores it in Value. Because all of them share
 * that one property, only the attribute type tells the values apart.
 */
#region Using directives

using System;

#endregion
	
/// <summary>
/// AllowMultiple is left at its default of false, so each attribute type can be applied at most
/// once per assembly.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : System.Attribute
{
	protected AssemblyAttribute() : this(string.Empty)
	{
	}

	protected AssemblyAttribute(string value)
	{
        // The value is stored as given without checks, so a null argument leaves Value null.
        this.Value = value;
	}

	public string Value
	{
		get;
		// The private setter fixes Value once the constructor has run.
		private set;
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
	/// <summary>
	/// Attribute arguments must be compile-time constants, so these values are fixed when the
	/// assembly is built.
	/// </summary>
	public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
	public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
	public AssemblyProductBrandAttribute(string productBrand) : base(productBrand)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
	public AssemblyProductFolderAttribute(string productFolder) : base(productFolder)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
	public AssemblyProductShortAttribute(string productShort) : base(productShort)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort)
	{
	}
}

[System.AttributeUsage(System.AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
	public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel)
	{
	}
}

/*
 * Defines a family of assembly-level attributes that each carry a single string, so an assembly
 * can record naming values such as company folder, shortcut folder, product brand and powered-by
 * label for later reading through reflection. Every concrete attribute passes its argument
 * straight to the shared abstract base, which keeps it in one read-only Value property.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : System.Attribute
{
	/// <summary>
	/// Chains to the string constructor so Value is the empty string rather than null when no
	/// argument is given.
	/// </summary>
	protected AssemblyAttribute() :
		this(string.Empty)
	{ }

	protected AssemblyAttribute(string value)
	{
		this.Value = value;
	}

	/// <summary>
	/// The private setter means only the constructors ever write Value, so it is fixed once the
	/// attribute is built.
	/// </summary>
	public string Value { get; private set; }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
	/// <summary>
	/// Each subclass adds nothing but its own type; the argument lands in the base Value property,
	/// so code reading any of these attributes uses the same property.
	/// </summary>
	public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
	public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
	public AssemblyProductBrandAttribute(string productBrand) : base(productBrand)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
	public AssemblyProductFolderAttribute(string productFolder) : base(productFolder)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
	public AssemblyProductShortAttribute(string productShort) : base(productShort)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
	public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort)
	{ }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
	public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel)
	{ }
}

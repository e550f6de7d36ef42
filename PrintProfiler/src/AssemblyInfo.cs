using System.Security;

/// <summary>
/// THIS ASSEMBLY INFORMATION SECTION IS REQUIRED
/// DO NOT EDIT IT DIRECTLY.
/// </summary>
[assembly:AssemblyCompanyFolder("Programs")]
[assembly:AssemblyCompanyShortcutFolder("Programs")]
[assembly:AssemblyProductBrand("OP")]
[assembly:AssemblyProductFolder("Output Profiler")]
[assembly:AssemblyProductShort("Output Profiler")]
[assembly:AssemblyJalvitorProduct("Gopher Profiler")]
[assembly:AssemblyJalvitorProductFolder("Gopher Technology")]
[assembly:AssemblyJalvitorProductShort("Gopher")]
[assembly:AssemblyPoweredByLabel("No")]

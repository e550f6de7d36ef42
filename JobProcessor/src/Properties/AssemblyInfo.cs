using System.Reflection;
using System.Runtime.InteropServices;

// The branding BrandingHelper reads from this assembly (each attribute exactly once), and the
// version LocalConfigImpl reports as the agent version.
[assembly: AssemblyTitle("JobProcessor")]
[assembly: AssemblyProduct("GarnoDor")]
[assembly: AssemblyCompany("ElteLix")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyCompanyFolder("ElteLix")]
[assembly: AssemblyCompanyShortcutFolder("ElteLix")]
[assembly: AssemblyProductBrand("Evritro")]
[assembly: AssemblyProductFolder("GarnoDor")]
[assembly: AssemblyProductShort("GarnoDor")]
[assembly: AssemblyJalvitorProduct("Jalvitor GarnoDor")]
[assembly: AssemblyJalvitorProductFolder("Jalvitor")]
[assembly: AssemblyJalvitorProductShort("Jalvitor")]
[assembly: AssemblyPoweredByLabel(ElteLix.PrintAgent.Branding.PoweredByLabel)]
[assembly: ComVisible(false)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("JobProcessor.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ElteLix.ManagedPrintServices.Client.Agent.Common")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ElteLix.ManagedPrintServices.Client.Agent.Common.Tests")]

using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Secure Spooler Service")]
[assembly: AssemblyDescription("IXVEVO GarnoDor Spooler Service")]
[assembly: AssemblyCompany("ElteLix")]
[assembly: AssemblyProduct("GarnoDor")]
[assembly: AssemblyCopyright("Copyright © ElteLix")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("3.21.0.0")]
[assembly: AssemblyFileVersion("3.21.0.0")]
[assembly: AssemblyCompanyFolder("ElteLix")]
[assembly: AssemblyCompanyShortcutFolder("ElteLix")]
[assembly: AssemblyProductBrand("Evritro")]
[assembly: AssemblyProductFolder("GarnoDor")]
[assembly: AssemblyProductShort("GarnoDor")]

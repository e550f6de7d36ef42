using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("SpoolerService")]
[assembly: AssemblyDescription("GarnoDor Spooler Service for macOS")]
[assembly: AssemblyCompany("ElteLix")]
[assembly: AssemblyProduct("GarnoDor")]
[assembly: AssemblyCopyright("Copyright © ElteLix")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("3.21.0.0")]
[assembly: AssemblyFileVersion("3.21.0.0")]

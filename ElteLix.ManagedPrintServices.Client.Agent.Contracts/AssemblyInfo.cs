using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ElteLix.ManagedPrintServices.Client.Agent.Contracts")]
[assembly: AssemblyDescription("Service and data contracts shared by the MPS client agent programs.")]
[assembly: AssemblyProduct("ElteLix Managed Print Services Agent")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// Stand-in of the MPS server: its assembly title and version.
using System.Reflection;

[assembly: AssemblyTitle("ElteLix.ManagedPrintServices.Server")]
[assembly: AssemblyVersion("1.0.0.0")]

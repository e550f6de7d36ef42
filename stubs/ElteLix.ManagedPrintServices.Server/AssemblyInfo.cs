using System.Reflection;

[assembly: AssemblyTitle("ElteLix.ManagedPrintServices.Server")]
[assembly: AssemblyVersion("1.0.0.0")]

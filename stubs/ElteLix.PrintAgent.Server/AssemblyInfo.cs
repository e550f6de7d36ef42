using System.Reflection;

[assembly: AssemblyTitle("ElteLix.PrintAgent.Server")]
[assembly: AssemblyVersion("1.0.0.0")]

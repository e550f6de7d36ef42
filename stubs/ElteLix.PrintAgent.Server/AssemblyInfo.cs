// Stand-in of the Print Agent's cloud server: its assembly title and version.
using System.Reflection;

[assembly: AssemblyTitle("ElteLix.PrintAgent.Server")]
[assembly: AssemblyVersion("1.0.0.0")]

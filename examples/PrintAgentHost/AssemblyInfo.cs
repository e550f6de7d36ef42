using System.Reflection;

[assembly: AssemblyTitle("PrintAgentHost")]
[assembly: AssemblyVersion("1.0.0.0")]

using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentMonitor")]
[assembly: AssemblyDescription("Monitors the MPS agent service.")]
[assembly: InternalsVisibleTo("AgentMonitor.Tests")]

using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentDiscovery")]
[assembly: AssemblyDescription("Discovers network printers for the MPS agent.")]
[assembly: InternalsVisibleTo("AgentDiscovery.Tests")]

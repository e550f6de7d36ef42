using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentConfiguration")]
[assembly: AssemblyDescription("Configures and registers the MPS agent.")]
[assembly: InternalsVisibleTo("AgentConfiguration.Tests")]

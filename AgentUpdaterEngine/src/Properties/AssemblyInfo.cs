using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentUpdaterEngine")]
[assembly: AssemblyDescription("Applies an update of the MPS agent.")]
[assembly: InternalsVisibleTo("AgentUpdaterEngine.Tests")]

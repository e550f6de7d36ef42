using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentUpdater")]
[assembly: AssemblyDescription("Starts the MPS agent update engine.")]
[assembly: InternalsVisibleTo("AgentUpdater.Tests")]

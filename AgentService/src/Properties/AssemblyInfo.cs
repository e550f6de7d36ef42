using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("AgentService")]
[assembly: AssemblyDescription("The MPS agent service.")]
[assembly: InternalsVisibleTo("AgentService.Tests")]

using System.Reflection;

[assembly: AssemblyTitle("ElteLix.ManagedPrintServices.Client.Agent.Common")]
[assembly: AssemblyDescription("Shared code of the MPS client agent programs.")]

using System.Diagnostics.CodeAnalysis;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: SuppressMessage("Microsoft.Performance", "CA1800", Justification = "@@SPMGlobalSuppression@@", Scope = "member", Target = "ElteLix.PrintAgent.PrintAgentUpdater.Helper.#IsInteractive")]
[assembly: AssemblyCompanyFolder("Programs")]
[assembly: AssemblyCompanyShortcutFolder("Programs")]
[assembly: AssemblyProductBrand("OP")]
[assembly: AssemblyProductFolder("Output Profiler")]
[assembly: AssemblyProductShort("Output Profiler")]
[assembly: AssemblyJalvitorProduct("Gopher Profiler")]
[assembly: AssemblyJalvitorProductFolder("Gopher Technology")]
[assembly: AssemblyJalvitorProductShort("Gopher")]
[assembly: AssemblyPoweredByLabel("No")]

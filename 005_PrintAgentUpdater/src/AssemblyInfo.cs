using System.Diagnostics.CodeAnalysis;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: SuppressMessage("Microsoft.Performance", "CA1800", Justification = "@@SPMGlobalSuppression@@", Scope = "member", Target = "ElteLix.PrintAgent.PrintAgentUpdater.Helper.#IsInteractive")]
[assembly: AssemblyCompanyFolder("@@SPMProductCompanyFolder@@")]
[assembly: AssemblyCompanyShortcutFolder("@@SPMProductCompanyShortcutFolder@@")]
[assembly: AssemblyProductBrand("@@SPMProductBrand@@")]
[assembly: AssemblyProductFolder("@@SPMProductFolder@@")]
[assembly: AssemblyProductShort("@@SPMProductShort@@")]
[assembly: AssemblyJalvitorProduct("@@SPMProductJalvitorManufacturer@@")]
[assembly: AssemblyJalvitorProductFolder("@@SPMProductJalvitorFolder@@")]
[assembly: AssemblyJalvitorProductShort("@@SPMProductJalvitorShort@@")]
[assembly: AssemblyPoweredByLabel("@@SPMProductPoweredByLabel@@")]

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

[assembly: AssemblyTitle("AgentMonitor")]
[assembly: AssemblyDescription("Monitors the MPS agent service.")]
[assembly: AssemblyCompany("Evritro")]
[assembly: AssemblyProduct("Evritro MPS Agent")]
[assembly: AssemblyCopyright("Copyright © Evritro")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("AgentMonitor.Tests")]

// The agent's branding, read by BrandingHelper from this program (same values as the Common library).
[assembly: AssemblyServiceName("EvritroMpsAgent")]
[assembly: AssemblyProductShort("MPS Agent")]
[assembly: AssemblyProductFolder("MPS Agent")]
[assembly: AssemblyCompanyFolder("Evritro")]
[assembly: AssemblyProductBrand(Brands.Evritro)]
[assembly: AssemblyPoweredByLabel("Powered by Evritro")]

using System.Reflection;
using System.Runtime.InteropServices;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

[assembly: AssemblyTitle("ElteLix.ManagedPrintServices.Client.Agent.Common")]
[assembly: AssemblyDescription("Shared code of the MPS client agent programs.")]
[assembly: AssemblyCompany("Evritro")]
[assembly: AssemblyProduct("Evritro MPS Agent")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The agent's branding. BrandingHelper reads these from the entry program and falls back to this
// assembly when there is none (a process started without a managed entry point, e.g. a test host).
[assembly: AssemblyServiceName("EvritroMpsAgent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductShort("MPS Agent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductFolder("MPS Agent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyCompanyFolder("Evritro")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductBrand(Brands.Evritro)]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyPoweredByLabel("Powered by Evritro")]

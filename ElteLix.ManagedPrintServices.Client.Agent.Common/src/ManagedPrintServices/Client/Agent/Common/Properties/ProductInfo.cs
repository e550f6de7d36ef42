using System.Reflection;
using System.Runtime.InteropServices;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

// The product attributes of every MPS agent assembly: this library and each program link this file.
[assembly: AssemblyCompany("Evritro")]
[assembly: AssemblyProduct("Evritro MPS Agent")]
[assembly: AssemblyCopyright("Copyright © Evritro")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The agent's branding. BrandingHelper reads these from the entry program and falls back to this
// library when there is none (a process started without a managed entry point, e.g. a test host).
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyServiceName("EvritroMpsAgent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductShort("MPS Agent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductFolder("MPS Agent")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyCompanyFolder("Evritro")]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyProductBrand(Brands.Evritro)]
[assembly: ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes.AssemblyPoweredByLabel("Powered by Evritro")]

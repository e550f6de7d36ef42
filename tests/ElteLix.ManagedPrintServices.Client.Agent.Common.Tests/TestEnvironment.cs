using System;
using System.IO;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    /// <summary>
    /// Points the product's install record (HKLM, Mono's registry) at a fresh application data
    /// folder before the agent configuration is first used. All tests share it, so they run in one collection.
    /// </summary>
    public sealed class TestEnvironment
    {
        public TestEnvironment()
        {
            this.ApplicationDataPath = Path.Combine(Path.GetTempPath(), "mps-agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.ApplicationDataPath);

            // The runner shadow-copies assemblies: read the collector profiles from the test output folder.
            AssetManagement.Configuration.AssetManagementConfiguration.ApplicationDataDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey($@"SOFTWARE\{BrandingHelper.CompanyFolderName}\{BrandingHelper.ProductFolderName}"))
            {
                key.SetValue("ApplicationDataPath", this.ApplicationDataPath);
            }
        }

        public string ApplicationDataPath { get; }
    }

    [CollectionDefinition("agent")]
    public sealed class AgentCollection : ICollectionFixture<TestEnvironment>
    {
    }
}

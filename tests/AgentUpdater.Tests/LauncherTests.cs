using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Tests
{
    /// <summary>
    /// Runs AgentUpdater.exe under Mono from a folder of its own, with its registry in
    /// MONO_REGISTRY_PATH, against engines put beside it.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "AgentUpdaterTests-" + Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            Directory.CreateDirectory(root);
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "AgentUpdater.exe", "ElteLix.ManagedPrintServices.Client.Agent.Common.dll" })
                File.Copy(Path.Combine(built, file), Path.Combine(root, file));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private int RunLauncher()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "AgentUpdater.exe") + "\" /Rollback") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            start.EnvironmentVariables["TMPDIR"] = root; // the launcher logs to the temp folder without an agent install
            using (var launcher = Process.Start(start))
            {
                Assert.True(launcher.WaitForExit(60000));
                return launcher.ExitCode;
            }
        }

        private string LastLogLine()
        {
            var lines = File.ReadAllLines(Directory.GetFiles(root, "AgentUpdater-*.log")[0]);
            return lines[lines.Length - 1];
        }

        private void SetDotNetRelease(int release)
        {
            // The launcher reads HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full "Release" (32-bit view).
            string key = Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "net framework setup", "ndp", "v4", "full");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Release\" type=\"int\">" + release + "</value></values>");
        }

        [Fact]
        public void LauncherChecksTheFrameworkAndTheEngineTokenAndReturnsTheEngineExitCode()
        {
            string engine = Path.Combine(root, "AgentUpdaterEngine.exe");

            // No .NET 4.7.2 release value: refused before the engine is looked at.
            File.Copy(typeof(object).Assembly.Location, engine);
            Assert.Equal(255, RunLauncher());
            Assert.Contains("Version 4.7.2 or higher is required", LastLogLine());

            // A signed engine does not carry the launcher's (empty) key token.
            SetDotNetRelease(461808);
            Assert.Equal(255, RunLauncher());
            Assert.Contains("cannot be trusted", LastLogLine());

            // An engine built the way the launcher is (unsigned) runs with the launcher's
            // arguments and its exit code comes back.
            File.Delete(engine);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = engine },
                "class Engine { static int Main(string[] args) { return args.Length == 1 && args[0] == \"/Rollback\" ? 7 : 1; } }");
            Assert.False(result.Errors.HasErrors);
            Assert.Equal(7, RunLauncher());
        }
    }
}

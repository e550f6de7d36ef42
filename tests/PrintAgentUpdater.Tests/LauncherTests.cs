using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void StartsNet4UpdaterBesideItselfWithTheArguments()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pau-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintAgentUpdater.exe"), Path.Combine(dir, "PrintAgentUpdater.exe"));
            // The test's own PrintAgentUpdater_net4.exe writes the arguments it got beside itself.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "PrintAgentUpdater_net4.exe") },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"args.txt\"), string.Join(\"|\", a)); } }");
            Assert.False(result.Errors.HasErrors);

            // Started from another working directory: the updater is looked up beside the launcher.
            using (var p = Run(Path.Combine(dir, "PrintAgentUpdater.exe"), "/update pkg.zip 42"))
                Assert.True(p.WaitForExit(30000));

            var argsFile = Path.Combine(dir, "args.txt");
            for (int i = 0; i < 300 && !File.Exists(argsFile); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal("/update|pkg.zip|42", File.ReadAllText(argsFile));
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    static Process Run(string exe, string args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
        { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}

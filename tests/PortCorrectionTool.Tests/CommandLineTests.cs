using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs PortCorrectionTool.exe under Mono. shell32's IsUserAnAdmin is Windows-only: the copy's
// .config maps it (Mono dllmap) to libc getpid, which is never 0, i.e. "the user is an admin";
// SchTasks.exe is a script first in PATH that records its arguments.
public class CommandLineTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "pct-" + Guid.NewGuid().ToString("N"));

    public CommandLineTests()
    {
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            if (f.EndsWith(".dll") || f.EndsWith("PortCorrectionTool.exe")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(dir, "PortCorrectionTool.exe.config"),
            "<configuration><dllmap dll=\"shell32.dll\" target=\"libc.so.6\"><dllentry dll=\"libc.so.6\" name=\"IsUserAnAdmin\" target=\"getpid\"/></dllmap></configuration>");
        File.WriteAllText(Path.Combine(dir, "SchTasks.exe"), "#!/bin/sh\necho \"$*\" >> \"$(dirname \"$0\")/schtasks.log\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(dir, "SchTasks.exe") + "\"").WaitForExit();
    }

    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    string Run(string args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "PortCorrectionTool.exe") + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir };
        psi.EnvironmentVariables["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var p = Process.Start(psi))
        {
            var output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000));
            return output;
        }
    }

    string[] SchTasksCalls(int count)
    {
        var log = Path.Combine(dir, "schtasks.log");
        for (int i = 0; i < 200 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); i++) Thread.Sleep(100);
        return File.ReadAllLines(log);
    }

    [Fact]
    public void HelpPrintsUsageAndUnknownArgumentsShowItWithNotice()
    {
        var help = Run("/help");
        Assert.Contains("Usage: PortCorrectionTool.exe [OPTION]", help);
        Assert.DoesNotContain("invalid arguments", help);

        var invalid = Run("/schedule=02:30 /bogus");
        Assert.Contains("The tool has been called with invalid arguments.", invalid);
        Assert.Contains("Usage:", invalid);
        Assert.False(File.Exists(Path.Combine(dir, "schtasks.log")));
    }

    [Fact]
    public void ScheduleCreatesDailySystemTaskAndUnscheduleDeletesIt()
    {
        Run("/schedule=02:30");
        var calls = SchTasksCalls(2);
        Assert.Contains("/delete /tn Printer Port Correction /F", calls);
        Assert.Contains("/create /SC Daily /TN Printer Port Correction /TR \"" + Path.Combine(dir, "PortCorrectionTool.exe") + "\" /ST 02:30:00 /RU SYSTEM", calls);

        File.Delete(Path.Combine(dir, "schtasks.log"));
        Run("/unschedule");
        Assert.Equal(new[] { "/delete /tn Printer Port Correction /F" }, SchTasksCalls(1));
    }
}

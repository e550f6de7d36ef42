/*
 * Runs the client UI executable with /getlocale, through mono when the test itself runs on Mono,
 * and checks the single line it writes on the SecurePrintPipe named pipe: the culture set by LANG
 * under Mono, otherwise the test process's own UI culture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

public class GetLocaleTests
{
    [Fact]
    public void GetLocaleAnswersCurrentUiCultureOnSecurePrintPipe()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpoolerService.ClientUi.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "/getlocale") { UseShellExecute = false };
        // Mono takes the user's UI culture from LANG.
        psi.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
        psi.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
        using (var p = Process.Start(psi))
        {
            try
            {
                string line;
                using (var client = new NamedPipeClientStream(".", "SecurePrintPipe", PipeDirection.In))
                {
                    // The child is the pipe server; connecting waits up to 20 s for it to appear.
                    client.Connect(20000);
                    line = new StreamReader(client).ReadLine();
                }
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(mono ? "CurrentUICulture:de-DE" : "CurrentUICulture:" + System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag, line);
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
    }
}

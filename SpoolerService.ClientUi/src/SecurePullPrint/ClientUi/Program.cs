/*
 * Given /GetLocale in any letter case, Main waits on a named pipe for a single client and sends
 * one line holding the current UI culture's IETF tag, then exits. With any other arguments, Main
 * returns at once without doing anything.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace SecurePullPrint.ClientUi
{
    class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("/GetLocale", StringComparer.InvariantCultureIgnoreCase))
            {
                using (var pipeServer = new NamedPipeServerStream("SecurePrintPipe"))
                {
                    // Blocks with no timeout until a client connects.
                    pipeServer.WaitForConnection();

                    using (StreamWriter sw = new StreamWriter(pipeServer))
                    {
                        string locale = CultureInfo.CurrentUICulture.IetfLanguageTag;
                        sw.WriteLine("CurrentUICulture:" + locale);
                        sw.Flush();
                    }
                }
                return;
            }
        }
    }
}

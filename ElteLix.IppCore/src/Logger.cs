using System.Diagnostics;

namespace ElteLix.IppCore
{
    /// <summary>
    /// Trace output of the HTTP stack (Net/*) and the job data storage. Written only when the
    /// "ippcore.net" switch is on, which defaults to off.
    /// </summary>
    static class Logger
    {
        static readonly BooleanSwitch Switch = new BooleanSwitch("ippcore.net", "", "0");

        public static void Log(string format, params object[] args)
        {
            if (!Switch.Enabled) return;
            Trace.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args), "ippcore.net");
        }
    }
}

/*
 * Writes both errors and info through System.Diagnostics.Trace under the "ippcore.server"
 * category, but only when the switch of that name is enabled. The switch defaults to off, and
 * userData is ignored.
 */
using System.Diagnostics;

namespace ElteLix.IppCore.Server
{
    class TraceLogger : ILogger
    {
        static readonly BooleanSwitch Switch = new BooleanSwitch("ippcore.server", "", "0");

        public void LogError(string msg)
        {
            Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.server");
        }

        public void LogInfo(string msg, object userData)
        {
            Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.server");
        }
    }
}

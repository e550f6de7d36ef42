// Stand-in for SolmeLio.SerilogUtilities (in-house package, not served): the tracing registry layout of
// the print tracker's native components, as the Print Agent's LoggingManager uses it.
using System;

namespace SolmeLio.SerilogUtilities
{
    /// <summary>
    /// Under HKLM\SOFTWARE\Microsoft\Tracing (and its Wow6432Node twin) each native component keeps a
    /// parent key with one subkey per trace provider; LoggingManager writes their ControlProperty,
    /// FilterMask and DefaultControlProperty values.
    /// </summary>
    public static class ProfilerSerilogLogger
    {
        /// <summary>Parent key of the trace providers of the secure-pull-print service.</summary>
        public const string SppServiceParentKeyName = "SppService";

        /// <summary>Parent key of the trace providers injected into printing processes.</summary>
        public const string SppInjectedParentKeyName = "SppInjected";

        /// <summary>
        /// The print profiler's providers are named "Profiler" or "Profiler.&lt;area&gt;".
        /// </summary>
        public static bool IsProfilerKey(string keyName)
        {
            return keyName != null && (keyName.Equals("Profiler", StringComparison.OrdinalIgnoreCase) || keyName.StartsWith("Profiler.", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The page-counter provider, which has an on/off EnableProperty instead of levels.
        /// </summary>
        public static bool IsPageCounterKey(string keyName)
        {
            return keyName != null && keyName.Equals("Profiler.PageCounter", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Detail levels of Log.ReportDebug (higher is more detail).
    /// </summary>
    public static class DebugLevel
    {
        public const int KTraceDetail = 5;
        public const int KTraceLowLevelDebug = 10;
    }
}

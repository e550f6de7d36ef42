namespace ElteLix.Library
{
    /// <summary> Debug levels for Log.ReportDebug; a message is written when its level is at most Log.DebugLevel. </summary>
    public static class ImportanceLevel
    {
        public const int Routine = 5;
    }
}

namespace ElteLix.Library
{
    /// <summary>
    /// Marks user-facing literals for translation (`using static ElteLix.Library.StringResources;`
    /// then `_("text")`); no translations ship, so the text comes back unchanged.
    /// </summary>
    public static class StringResources
    {
        public static string _(string text)
        {
            return text;
        }
    }
}

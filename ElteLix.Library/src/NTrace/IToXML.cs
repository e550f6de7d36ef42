namespace ElteLix.Library.NTrace
{
    /// <summary>
    /// Interface that all mofed objects must implement
    /// </summary>
    public interface IToXML
    {
        /// <summary>
        /// Returns the object's state as an XML string.
        /// </summary>
        string ToXml();
    }
}

/*
 * Plain value pair recording a printer's name and whether it is secured.
 */
namespace ElteLix.SecureRelease.Library.ExtensionMethods
{
    public struct SecureReleasePrinterState
    {
        public string Name;
        public bool Secured;
    }
}

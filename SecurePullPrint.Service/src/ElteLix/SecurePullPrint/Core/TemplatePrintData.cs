using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Core
{
    public enum TemplatePrintType
    {
        Shared,
        Xaml,
        XamlFromUri,
        ImageFromUri,
        Image,
    }

    /// <summary>
    /// What to print from a template: the template (a shared name, XAML, or a URL), the texts bound
    /// into it, the QR codes and the images.
    /// </summary>
    public class TemplatePrintData
    {
        public TemplatePrintType TemplatePrintType { get; set; }

        public string Template { get; set; }

        public Dictionary<string, string> Texts { get; set; } = new Dictionary<string, string>();

        public string[] QrCodes { get; set; }

        public string[] ImageUris { get; set; }
    }
}

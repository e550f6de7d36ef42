/*
 * Settings contract for page counting whose constructor supplies defaults: sheet-based analysis,
 * the compatibility level string "510", a nested LogSettings and simplex handling of a last odd
 * page.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This contract specifies the settings for the page counting component, including
    /// the logging settings for the page counting component.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class PageCountingSettings : BaseDataContract
    {
        public PageCountingSettings()
        {
            AnalysisMode = PageCountAnalysisMode.SheetBased;
            CompatibilityLevel = "510";

            // The new LogSettings keeps its own constructor defaults, and only SourceName is
            // replaced, so page-counting logs carry their own source name.
            LogSettings = new LogSettings
            {
                SourceName = "PageCountManager"
            };

            LastOddPageMode = LastOddPageMode.TreatedAsSimplex;
        }

        [DataMember(IsRequired = true)]
        public PageCountAnalysisMode AnalysisMode { get; set; }

        [DataMember(IsRequired = true)]
        public string CompatibilityLevel { get; set; }

        [DataMember(IsRequired = true)]
        public LogSettings LogSettings { get; set; }
        
        /// <summary>
        /// Order 2 and not required, so it serializes after the Order-0 members, and a payload
        /// without it is not an error.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public LastOddPageMode LastOddPageMode { get; set; }
    }
}

/*
 * The values fall into three explicitly anchored blocks starting at 0, 100 and 200, and every
 * other member takes the previous value plus one. For example, JobContentsSourcePcNotAPrintJob is
 * 24, JobContentsSourceWiTrustMonitored is 113 and JobContentsSourceWiSettingsDriverOverride is
 * 205.
 */
namespace ElteLix.PrintAgent
{
    public enum JobContentsSource
    {
        JobContentsSourcePcEqual = 0,
        JobContentsSourcePcFail,
        JobContentsSourceEmfMerge,
        JobContentsSourcePcScale,
        JobContentsSourcePcLower,
        JobContentsSourceWiLower,
        JobContentsSourcePcLowerLarge,
        JobContentsSourceWiLowerLarge,
        JobContentsSourcePcNonZero,
        JobContentsSourceWiNonZero,
        JobContentsSourcePcSubstituted,
        JobContentsSourceWiSubstituted,
        JobContentsSourcePcFailWiSubstituted,
        JobContentsSourceWiScale,
        JobContentsSourceWiScaleLarge,
        JobContentsSourcePcScaleLarge,
        JobContentsSourceWiDuplexBlank,
        JobContentsSourcePcDuplexBlank,
        JobContentsSourceSpoolFileNotFound,
        JobContentsSourceSpoolFileZeroSized,
        JobContentsSourcePcTrust,
        JobContentsSourceWiTrust,
        JobContentsSourceWiTrustLarge,
        JobContentsSourceThirdParty,
        JobContentsSourcePcNotAPrintJob,

        /// <summary>
        /// This block does not mirror the first one member by member.
        /// JobContentsSourcePcNonZeroMonitored is 106, while JobContentsSourcePcNonZero is 8, so
        /// subtracting 100 does not recover a matching first-block member.
        /// </summary>
        JobContentsSourcePcEqualMonitored = 100,
        JobContentsSourcePcFailMonitored,
        JobContentsSourceEmfMergeMonitored,
        JobContentsSourcePcScaleMonitored,
        JobContentsSourcePcLowerMonitored,
        JobContentsSourceWiLowerMonitored,
        JobContentsSourcePcNonZeroMonitored,
        JobContentsSourceWiNonZeroMonitored,
        JobContentsSourceWiDuplexBlankMonitored,
        JobContentsSourcePcDuplexBlankMonitored,
        JobContentsSourceSpoolFileNotFoundMonitored,
        JobContentsSourceSpoolFileZeroSizedMonitored,
        JobContentsSourcePcTrustMonitored,
        JobContentsSourceWiTrustMonitored,
        
        /// <summary>
        /// Inserting a member inside any block shifts every later implicit value in that block. If
        /// the first block grew past 99, C# would silently allow values duplicated with the 100
        /// block.
        /// </summary>
        JobContentsSourcePcSettingsOverride = 200,
        JobContentsSourcePcFailPcSettingsOverride,
        JobContentsSourceWiSettingsOverride,
        JobContentsSourcePcSettingsDriverOverride,
        JobContentsSourcePcFailPcSettingsDriverOverride,
        JobContentsSourceWiSettingsDriverOverride
    }
}

namespace ElteLix.PrintAgent
{
    using System;
    /// <summary>
    /// Service instance lifetime events.
    /// </summary>
    public interface IServiceLifetimeEvents
    {
        /// <summary>
        /// Service instance is starting.
        /// </summary>
        event EventHandler ServiceStarting;

        /// <summary>
        /// Service instance is stopping.
        /// </summary>
        event EventHandler ServiceStopping;
    }
}

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Possible enum values for JobContentsSource property.
    /// </summary>
    public enum JobContentsSource
    {
        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted. 
        /// Used in setups that guarantee one job in spool files etc, but can't be trusted enough to use 
        /// JobContentsSourcePcTrust, with the additional jobs per spool file trait.
        /// </summary>
        JobContentsSourcePcEqual = 0,

        /// <summary>
        /// PC value and WINF EMF value didn't match - job contents were determined by a merged EMF file, 
        /// that will be created later. This tag differs from PcFailWiSubstituted which relates to a printing
        /// failure for the whole job.
        /// </summary>
        JobContentsSourcePcFail,

        /// <summary>
        /// EMF files were merged into an EMF file representing the whole document. 
        /// This tag differs from JobContentsSourcePcFail, because even though 
        /// one or more of the EMF files being merged had a PC versus WINF mismatch,
        /// the overall job was not an error case for job contents determination.
        /// </summary>
        JobContentsSourceEmfMerge,

        /// <summary>
        /// File sizes and page counts used to determine contents didn't add up, but a 
        /// scaling factor was found that did. Used for setups that can only communicate
        /// final spool file sizes and page counts to PrintAgent with the jobs.
        /// </summary>
        JobContentsSourcePcScale,

        /// <summary>
        /// WINF EMF total size was lower than the PC total size, but proportionate 
        /// page counts adding up to PC page count could still be divised.
        /// </summary>
        JobContentsSourcePcLower,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, but proportionate 
        /// page counts adding up to PC page count could still be divised.
        /// </summary>
        JobContentsSourceWiLower,

        /// <summary>
        /// WINF EMF total size was lower than the PC total size, accounting for
        /// IXVEVO huge jobs being processed out of priority.
        /// </summary>
        JobContentsSourcePcLowerLarge,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, accounting
        /// for IXVEVO huge jobs being processed out of priority.
        /// </summary>
        JobContentsSourceWiLowerLarge,

        /// <summary>
        /// Neither non-zero page counts were found in the EMF files, and file sizes differed.
        /// </summary>
        JobContentsSourcePcNonZero,

        /// <summary>
        /// Substituted PC with a wrongly sized WINF EMF page count of 1.
        /// </summary>
        JobContentsSourceWiNonZero,

        /// <summary>
        /// Substituted 0 PC page count with the WINF EMF page count.
        /// </summary>
        JobContentsSourcePcSubstituted,

        /// <summary>
        /// Substituted WINF EMF 0 page count with the PC page count.
        /// </summary>
        JobContentsSourceWiSubstituted,

        /// <summary>
        /// Page counts looked like they matched by mistake and they were incompatible with file sizes.
        /// Had to resort to substituting WINF EMF with the PC page count of 1.
        /// </summary>
        JobContentsSourcePcFailWiSubstituted,
        
        /// <summary>
        /// WINF EMF total size was lower than the PC total size, but
        /// there were parts of PC values that indicated PC being correct.
        /// </summary>
        JobContentsSourceWiScale,
        
        /// <summary>
        /// WINF EMF total size was lower than the PC total size, but
        /// there were parts of PC values that indicated PC being correct,
        /// accounting for IXVEVO huge jobs being processed out of priority.
        /// </summary>
        JobContentsSourceWiScaleLarge,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, but
        /// there were parts of PC values that indicated PC being correct, 
        /// accounting for IXVEVO huge jobs being processed out of priority.
        /// </summary>
        JobContentsSourcePcScaleLarge,

        /// <summary>
        /// Duplex Jobs contained extra, wrongly reported, blank pages on one of spool inputs.
        /// </summary>
        JobContentsSourceWiDuplexBlank,

        /// <summary>
        /// Duplex Jobs contained extra, wrongly reported, blank pages on one of spool inputs.
        /// </summary>
        JobContentsSourcePcDuplexBlank,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, 
        /// could be network monitoring or non processor producing extra sizes in the .SPL files.
        /// Could not divise proportionate page counts adding up to PC page count.
        /// </summary>
        JobContentsSourceSpoolFileNotFound,
        
        /// <summary>
        /// PC total size was lower than the WINF EMF total size, 
        /// could be network monitoring or non processor producing 0 size in the .SPL files.
        /// Could not divise proportionate page counts adding up to PC page count.
        /// </summary>
        JobContentsSourceSpoolFileZeroSized,
        
        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted. 
        /// Used in setups that guarantee one job in spool files etc, and are trusted 
        /// sufficiently that PrintAgent can release the job on the EMF pagecount missing.
        /// </summary>
        JobContentsSourcePcTrust,
        
        /// <summary>
        /// PC value was missing, but WINF EMF could be trusted.
        /// </summary>
        JobContentsSourceWiTrust,
        
        /// <summary>
        /// PC value was missing, and IXVEVO huge jobs out of priority, but WINF EMF could be trusted.
        /// </summary>
        JobContentsSourceWiTrustLarge,
        
        /// <summary>
        /// Third party print agent with EMF calculations
        /// </summary>
        JobContentsSourceThirdParty,

        /// <summary>
        /// This was not recognized as a print job at all, it lacked all traits indicating valid EMF contents.
        /// NOTE: Should always come with monitored job flag for debugging monitored job scenarios that may be false positives in spool scan.
        /// Implemented as defensive programming measure in Windows and Mac, because we were unable to dig out stray printing software that created
        /// EMF output without associated .spl files from PCs on any of our debugging environments.
        ///
        /// This is not always an inherently bad result - a calibration job may be printed and found not to match the spool file firewall.
        /// </summary>
        JobContentsSourcePcNotAPrintJob = 24,

        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted, and this was a monitored job.
        /// Used in setups that guarantee one job in spool files etc, but can't be trusted enough to use 
        /// JobContentsSourceJobContentsSourcePcTrust, with the additional jobs per spool file trait,
        /// and the job was a monitored job where we rely on spool firewall to trust pagecount from the PC.
        /// </summary>
        JobContentsSourcePcEqualMonitored = 100,

        /// <summary>
        /// PC value and WINF EMF value didn't match - job contents were determined by a merged EMF file, 
        /// that will be created later, and this was a monitored job. This tag differs from 
        /// PcFailMonitoredWiSubstituted which relates to a printing
        /// failure for the whole job.
        /// </summary>
        JobContentsSourcePcFailMonitored,

        /// <summary>
        /// EMF files were merged into an EMF file representing the whole document, 
        /// and doing this merging on a monitored (usually processor/card reader) job where
        /// no user release was expected. This tag differs from JobContentsSourcePcFailMonitored, because even though 
        /// one or more of the EMF files being merged had a PC versus WINF mismatch,
        /// the overall job was not an error case for job contents determination.
        /// </summary>
        JobContentsSourceEmfMergeMonitored,

        /// <summary>
        /// File sizes and page counts used to determine contents didn't add up, but a 
        /// scaling factor was found that did. Used for setups that can only communicate
        /// final spool file sizes and page counts to PrintAgent with the jobs,
        /// and this was a monitored job.
        /// </summary>
        JobContentsSourcePcScaleMonitored,

        /// <summary>
        /// WINF EMF total size was lower than the PC total size, but proportionate 
        /// page counts adding up to PC page count could still be divised, and this 
        /// was a monitored job.
        /// </summary>
        JobContentsSourcePcLowerMonitored,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, but proportionate 
        /// page counts adding up to PC page count could still be divised, and this 
        /// was a monitored job.
        /// </summary>
        JobContentsSourceWiLowerMonitored,

        /// <summary>
        /// Neither non-zero page counts were found in the EMF files, and file sizes differed,
        /// and this was a monitored job.
        /// </summary>
        JobContentsSourcePcNonZeroMonitored,

        /// <summary>
        /// Substituted PC with a wrongly sized WINF EMF page count of 1,
        /// and this was a monitored job.
        /// </summary>
        JobContentsSourceWiNonZeroMonitored,

        /// <summary>
        /// Duplex Jobs contained extra, wrongly reported, blank pages on one of spool inputs,
        /// and this was a monitored job.
        /// </summary>
        JobContentsSourceWiDuplexBlankMonitored,

        /// <summary>
        /// Duplex Jobs contained extra, wrongly reported, blank pages on one of spool inputs. This 
        /// is a monitored job.
        /// </summary>
        JobContentsSourcePcDuplexBlankMonitored,

        /// <summary>
        /// PC total size was lower than the WINF EMF total size, 
        /// could be network monitoring or non processor producing extra sizes in the .SPL files.
        /// Could not divise proportionate page counts adding up to PC page count. This is
        /// a monitored job.
        /// </summary>
        JobContentsSourceSpoolFileNotFoundMonitored,
        
        /// <summary>
        /// PC total size was lower than the WINF EMF total size, 
        /// could be network monitoring or non processor producing 0 size in the .SPL files.
        /// Could not divise proportionate page counts adding up to PC page count. This is
        /// a monitored job.
        /// </summary>
        JobContentsSourceSpoolFileZeroSizedMonitored,
        
        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted, and this 
        /// was a monitored job. Used in setups that guarantee one job in spool files etc, 
        /// and are trusted sufficiently 
        /// that PrintAgent can release the job on the EMF pagecount missing, and we trust
        /// that the PC pagecount is correct because the jobs are monitored jobs to the 
        /// rare cases of network monitoring and it is reasonable to keep job on EMF page count 
        /// missing if these cases occur.
        /// </summary>
        JobContentsSourcePcTrustMonitored,
        
        /// <summary>
        /// PC value was missing, but WINF EMF could be trusted, and this was a
        /// monitored job.
        /// </summary>
        JobContentsSourceWiTrustMonitored,
       
        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted. 
        /// Used in setups that guarantee one job in spool files etc, but can't be trusted enough to use 
        /// JobContentsSourcePcTrust, with the additional jobs per spool file trait, but where we 
        /// have overridden driver settings for the print job.
        /// </summary>
        JobContentsSourcePcSettingsOverride = 200,

        /// <summary>
        /// PC value and WINF EMF value didn't match - job contents were determined by a merged EMF file, 
        /// that will be created later. This tag differs from JobContentsSourcePcFailPcSettingsOverride, which 
        /// relates to a printing failure for the whole job where we have overridden driver settings for the print job.
        /// </summary>
        JobContentsSourcePcFailPcSettingsOverride = 201,

        /// <summary>
        /// Substituted WINF EMF 0 page count with the PC page count where we have overridden driver settings for the print job.
        /// </summary>
        JobContentsSourceWiSettingsOverride = 202,

        /// <summary>
        /// If pagecount values from PC and WINF EMF match, PC value is trusted. 
        /// This is a job which has had the PC count overridden by a PSD.
        /// </summary>
        JobContentsSourcePcSettingsDriverOverride = 203,

        /// <summary>
        /// PC value and WINF EMF value didn't match - job contents were determined by a merged EMF file, 
        /// that will be created later. This tag differs from JobContentsSourcePcFailPcSettingsOverride, which relates to a printing
        /// failure for the whole job for job contents determinations where we have overridden driver settings for the print job.
        /// </summary>
        JobContentsSourcePcFailPcSettingsDriverOverride = 204,

        /// <summary>
        /// Substituted WINF EMF 0 page count with the PC page count for job contents determinations where we have overridden driver settings for the print job.
        /// </summary>
        JobContentsSourceWiSettingsDriverOverride = 205
    }
}

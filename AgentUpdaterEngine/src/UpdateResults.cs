/*
 * Lists the outcome codes an update or rollback can report, each paired with a
 * DescriptionAttribute text; values count upward from Success = 0 in declaration order, so
 * inserting or reordering members changes the number of every later code.
 */
using System.ComponentModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    /// <summary>
    /// Result of an update or rollback; the Description is the text shown to the user
    /// (ExtentionMethods.Description).
    /// </summary>
    public enum UpdateResults
    {
        /// <summary>
        /// Only Success is given an explicit value; each later member takes the previous value plus
        /// one.
        /// </summary>
        [Description("OK")]                                         Success = 0,
        /// <summary>
        /// Unknown is therefore 1, and MissingUpdateFiles below it is 2.
        /// </summary>
        [Description("Unknown error")]                              Unknown,
        [Description("Files of the update are missing")]            MissingUpdateFiles,
        [Description("Only a major upgrade can run the installer")] MsiModeOnlyMajorUpgradeSupported,
        [Description("An installed file cannot be patched")]        UnableToPatchFile,
        [Description("The user is not an administrator")]           LoggedOnUserNotAdministrator,
        [Description("Windows 7 SP1 or later is required")]        WindowsPrerequisiteNotMet,
        [Description("The installed agent is incomplete")]         InvalidAgentInstall,
        [Description("The update is for another brand")]           VersionBrandMismatch,
        [Description("Terminal Services is in execute mode")]      TerminalServiceInExecuteMode,
        [Description("Too many failed attempts with this update")] ReachMaxUpdateRetryLimit,
        [Description("The backup is for another version")]         RollbackVersionMismatch,
        [Description("The installed version is not older")]        VersionMismatch,
        [Description("Cancelled by the user")]                     UpdateCancelledByUser,
        [Description("The services could not be stopped")]         CanNotStopServices,
        [Description("No backup to roll back")]                    RollbackMissingBackup,
        /// <summary>
        /// As the seventeenth member this evaluates to 16; adding a code after it keeps all
        /// existing values unchanged.
        /// </summary>
        [Description("Files in use could not be closed")]          FileInUsePreCopyCheckFailed,
    }
}

using System;
using System.ComponentModel;
using System.Reflection;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// The error values continue one by one from 256: 257, 258 and on. So 257 also carries the bit of
    /// SUCCESS_MUST_REBOOT (256|1), and every error value has the ERROR bit.
    /// </summary>
    [Flags]
    public enum UpdateResults
    {
        #region SUCCESS FLAGS
        [Description("OK")]                          SUCCESS = 0, // The new application will automatically be run by the calling installer
        [Description("Reboot")]                      SUCCESS_MUST_REBOOT = 1, // The system must be rebooted for the update to take effect (failed to replace one ore more locked files, but everything is ready)
        [Description("Rollback")]                    SUCCESS_NEW_VERSION_ALREADY = 2,
        #endregion

        #region ERROR FLAGS
        [Description("Operation failed")]            ERROR = 256,
        [Description("No unattended mode support")]  ERROR_UNATTENDED_MODE_NOT_SUPPORTED,         // The application cannot be upgraded in silent (unattended) mode.
        [Description("Upgrade already in progress")] ERROR_TOO_MANY_UPDATE_INSTANCES_RUNNING,     // Another update instance is currently running. Only 1 can run at a time.
        [Description("The user is not an administrator")]          LoggedOnUserNotAdministrator,
        [Description("Windows 7 SP1 or later is required")]       WindowsPrerequisiteNotMet,
        [Description("The installed agent is incomplete")]        InvalidAgentInstall,
        [Description("The update is for another brand")]          VersionBrandMismatch,
        [Description("Terminal Services is in execute mode")]     TerminalServiceInExecuteMode,
        [Description("Too many failed attempts with this update")] ReachMaxUpdateRetryLimit,
        [Description("The backup is for another version")]        RollbackVersionMismatch,
        [Description("The installed version is not older")]       VersionMismatch,
        [Description("Cancelled by the user")]                    UpdateCancelledByUser,
        [Description("The services could not be stopped")]        CanNotStopServices,
        [Description("No backup to roll back")]                   RollbackMissingBackup,
        [Description("Files in use could not be closed")]         FileInUsePreCopyCheckFailed,
        [Description("The manifest names a missing file")]        InvalidManifestFile,
        [Description("A file of the update has no version")]      ExpectedFileNotFound,
        #endregion
    }

    public static class ExtentionMethods
    {
        /// <summary>
        /// Returns the Description text, e.g. "Upgrade already in progress". An unnamed value such
        /// as 3 has no attribute and falls back to ToString(): "SUCCESS_MUST_REBOOT,
        /// SUCCESS_NEW_VERSION_ALREADY". Works for any enum.
        /// </summary>
        public static string Description(this Enum value)
        {
            Type enumType = value.GetType();
            string name = Enum.GetName(enumType, value);
            if (name != null)
            {
                FieldInfo fieldInfo = enumType.GetField(name);
                if (fieldInfo != null)
                {
                    System.ComponentModel.DescriptionAttribute attr =
                               Attribute.GetCustomAttribute(fieldInfo,
                                 typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return value.ToString();
        }
    }
}

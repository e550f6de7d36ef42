using System;
using System.ComponentModel;
using System.Reflection;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// The error values continue one by one from 256: 257 and 258. So 257 also carries the bit of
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

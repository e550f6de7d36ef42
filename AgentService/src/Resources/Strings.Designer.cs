using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.CodeDom.Compiler;
using System.Globalization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Resources
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    [CompilerGenerated]
    internal class Strings
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager temp = new ResourceManager("ElteLix.ManagedPrintServices.Client.Agent.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }

                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string ErrorLoggingMaxLogFileSizeInMbInvalid => ResourceManager.GetString("ErrorLoggingMaxLogFileSizeInMbInvalid", resourceCulture);

        internal static string ErrorServerReturnedInvalidRulesVersion => ResourceManager.GetString("ErrorServerReturnedInvalidRulesVersion", resourceCulture);

        internal static string ErrorServerReturnedNoTasks => ResourceManager.GetString("ErrorServerReturnedNoTasks", resourceCulture);

        internal static string EventLogRestartDueToConfigChange => ResourceManager.GetString("EventLogRestartDueToConfigChange", resourceCulture);
    }
}

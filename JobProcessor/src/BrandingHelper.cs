/*
 * Exposes product branding strings and version data. Custom attributes and the file version
 * resource are read from the executing assembly, while Title and Comments come from the entry
 * assembly when there is one. ProductName, ProductFolderName and ProductShortName switch to the
 * alternate attribute set when local config reports the Jalvitor agent type. Nothing is cached, so
 * every property read queries reflection, the version resource and LocalConfig.Current again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

using ElteLix.PrintAgent.Contracts;


namespace ElteLix.PrintAgent
{
    public static class BrandingHelper
    {
        /// <summary>
        /// Single throws InvalidOperationException if the attribute is absent or present more than
        /// once, so every attribute type read here must be applied exactly once to the assembly.
        /// </summary>
        static T GetAttribute<T>(Assembly assembly) where T : Attribute
        {
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>().Single();
        }

        static string GetAttributeValue<T>() where T : AssemblyAttribute
        {
            return GetAttribute<T>(ThisVersionAssembly).Value;
        }

        /// <summary>
        /// Prefixes the name with the short product name and one space, e.g. short name "Agent"
        /// with name "Service" gives "Agent Service"; the short name itself depends on IsJalvitor.
        /// </summary>
        public static string GetBrandedName(string name)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}", ProductShortName, name);
        }

        public static string Comments
        {
            get
            {
                return HostVersionInfo.Comments;
            }
        }

        /// <summary>
        /// Read from the host assembly, so a process that loads this library reports its own title
        /// rather than this library's.
        /// </summary>
        public static string Title
        {
            get
            {
                return GetAttribute<AssemblyTitleAttribute>(HostVersionAssembly).Title;
            }
        }

        public static string CompanyFolderName
        {
            get
            {
                return GetAttributeValue<AssemblyCompanyFolderAttribute>();
            }
        }

        public static string CompanyShortcutFolderName
        {
            get
            {
                return GetAttributeValue<AssemblyCompanyShortcutFolderAttribute>();
            }
        }

        public static string CompanyName
        {
            get
            {
                return ThisVersionInfo.CompanyName;
            }
        }

        public static string Copyright
        {
            get
            {
                return ThisVersionInfo.LegalCopyright;
            }
        }

        public static string ProductBrand
        {
            get
            {
                return GetAttributeValue<AssemblyProductBrandAttribute>();
            }
        }

        public static string ProductName
        {
            get
            {
                // On the alternate branch the name comes from an attribute; otherwise it comes
                // from the file version resource, not from an attribute.
                if (IsJalvitor)
                {
                    return GetAttributeValue<AssemblyJalvitorProductAttribute>();
                }

                return ThisVersionInfo.ProductName;
            }
        }

        public static Version ProductVersion
        {
            get
            {
                return new Version(ThisVersionInfo.ProductVersion);
            }
        }

        public static string ProductFolderName
        {
            get
            {
                if (IsJalvitor)
                {
                    return GetAttributeValue<AssemblyJalvitorProductFolderAttribute>();
                }

                return GetAttributeValue<AssemblyProductFolderAttribute>();
            }

        }

        public static string ProductShortName
        {
            get
            {
                if (IsJalvitor)
                {
                    return GetAttributeValue<AssemblyJalvitorProductShortAttribute>();
                }

                return GetAttributeValue<AssemblyProductShortAttribute>();
            }

        }

        public static string PoweredByLabel
        {
            get
            {
                return GetAttributeValue<AssemblyPoweredByLabelAttribute>();
            }
        }

        static Assembly HostVersionAssembly
        {
            get
            {
                // GetEntryAssembly can return null when the process was started from unmanaged
                // code, in which case the library's own assembly is used.
                return Assembly.GetEntryAssembly() ?? ThisVersionAssembly;
            }
        }

        static Assembly ThisVersionAssembly
        {
            get
            {
                return Assembly.GetExecutingAssembly();
            }
        }

        private static FileVersionInfo HostVersionInfo
        {
            get
            {
                // FileVersionInfo reads the Win32 version resource of the file at the assembly's
                // Location path.
                return FileVersionInfo.GetVersionInfo(HostVersionAssembly.Location);
            }
        }

        private static FileVersionInfo ThisVersionInfo
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(ThisVersionAssembly.Location);
            }
        }

        static bool IsJalvitor
        {
            get
            {
                // Each check reads LocalConfig.Current again, so every branded property follows
                // the agent type reported at the moment of the call.
                return LocalConfig.Current.PrintAgentType == PrintAgentType.Jalvitor;
            }
        }
    }
}

using ElteLix.SecurePullPrint.Core;
using System;
using System.Reflection;
using System.Linq;
using System.Diagnostics;

namespace ElteLix.PrintAgent
{
    static public class BrandingHelper
    {
        /// <summary>
        /// Single() throws when the attribute is absent, so every branding attribute read here must
        /// be declared on the assembly exactly once.
        /// </summary>
        static T GetAttribute<T>(Assembly assembly) where T: System.Attribute
        {
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>().Single();
        }

        static string GetAttributeValue<T>() where T: AssemblyAttribute
        {
            return GetAttribute<T>(ThisVersionAssembly).Value;
        }

        /// <summary>
        /// Joins brand and name with one space: a brand X and the name Agent give "X Agent".
        /// </summary>
        static public string GetBrandedName(string name)
        {
            return ProductBrand + " " + name;
        }

        static public string Comments
        {
            get
            {
                return HostVersionInfo.Comments;
            }
        }

        static public string Title
        {
            get
            {
                // Gives the same value as ProductName, because both read the product name field of
                // the host version resource.
                return HostVersionInfo.ProductName;
            }
        }

        static public string CompanyFolderName
        {
            get
            {
                return GetAttributeValue<AssemblyCompanyFolderAttribute>();
            }
        }

        static public string CompanyShortcutFolderName
        {
            get
            {
                return GetAttributeValue<AssemblyCompanyShortcutFolderAttribute>();
            }
        }

        static public string CompanyName
        {
            get
            {
                return HostVersionInfo.CompanyName;
            }
        }

        static public string Copyright
        {
            get
            {
                return HostVersionInfo.LegalCopyright;
            }
        }

        static public string ProductBrand
        {
            get
            {
                return GetAttributeValue<AssemblyProductBrandAttribute>();
            }
        }

        static public string ProductName
        {
            get
            {
                return HostVersionInfo.ProductName;
            }
        }

        static public Version ProductVersion
        {
            get
            {
                return new Version(HostVersionInfo.ProductVersion);
            }
        }

        static public string ProductFolderName
        {
            get
            {
                return GetAttributeValue<AssemblyProductFolderAttribute>();
            }
        }

        static public string ProductShortName
        {
            get
            {
                return GetAttributeValue<AssemblyProductShortAttribute>();
            }
        }

        static public string PoweredByLabel
        {
            get
            {
                return GetAttributeValue<AssemblyPoweredByLabelAttribute>();
            }
        }

        static private Assembly HostVersionAssembly
        {
            get
            {
                // For an executing assembly named "JALVITOR.Agent, Version=..." the check matches,
                // because case is ignored, and the version data comes from this assembly instead
                // of the entry assembly.
                if(IsJalvitor)
                {
                    return Assembly.GetExecutingAssembly();
                }
                else
                {
                    return Assembly.GetEntryAssembly();
                }
            }
        }

        static private Assembly ThisVersionAssembly
        {
            get
            {
                return Assembly.GetExecutingAssembly();
            }
        }

        static private FileVersionInfo HostVersionInfo
        {
            get
            {
                // Reads the version resource from the assembly's file on disk, located through its
                // Location path.
                return FileVersionInfo.GetVersionInfo(HostVersionAssembly.Location);
            }
        }

        static private FileVersionInfo ThisVersionInfo
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(ThisVersionAssembly.Location);
            }
        }

        static private bool IsJalvitor
        {
            get
            {
                bool isJalvitor = ThisVersionAssembly.FullName.StartsWith("jalviTor", StringComparison.OrdinalIgnoreCase);

                return isJalvitor;
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities
{
    // Inside the namespace: JobProcessor's internal global-namespace attributes of the same names must not win.
    using ElteLix.ManagedPrintServices.Client.Agent.Common.Attributes;

    /// <summary>
    /// Branding helper.
    /// </summary>
    public static class BrandingHelper
    {
        /// <summary>
        /// Gets the single assembly attribute of the given type.
        /// </summary>
        private static T GetAttribute<T>() where T : Attribute
        {
            // Single throws unless the version assembly declares exactly one attribute of this
            // type.
            return VersionAssembly.GetCustomAttributes(typeof(T), false).Cast<T>().Single();
        }

        /// <summary>
        /// Gets the branded name.
        /// </summary>
        public static string GetBrandedName(this string name)
        {
            // Prefixes the product short name, e.g. short name "Agent" and name "Updater" give
            // "Agent Updater".
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}", ProductShortName, name);
        }

        /// <summary>
        /// Gets the agent service name.
        /// </summary>
        public static string AgentServiceName => GetAttribute<AssemblyServiceNameAttribute>().Value;

        /// <summary>
        /// Gets the product application comments.
        /// </summary>
        public static string Comments => VersionInfo.Comments;

        /// <summary>
        /// Gets the company folder name.
        /// </summary>
        public static string CompanyFolderName => GetAttribute<AssemblyCompanyFolderAttribute>().Value;

        /// <summary>
        /// Gets the company product application name.
        /// </summary>
        public static string CompanyName => VersionInfo.CompanyName;

        /// <summary>
        /// Gets the product application copyright.
        /// </summary>
        public static string Copyright => VersionInfo.LegalCopyright;


        /// <summary>
        /// Gets the product brand.
        /// </summary>
        public static string ProductBrand => GetAttribute<AssemblyProductBrandAttribute>().Value;

        /// <summary>
        /// Gets the product application name.
        /// </summary>
        public static string ProductName => VersionInfo.ProductName;

        /// <summary>
        /// Gets the product folder name.
        /// </summary>
        public static string ProductFolderName => GetAttribute<AssemblyProductFolderAttribute>().Value;

        /// <summary>
        /// Gets the product short name.
        /// </summary>
        public static string ProductShortName => GetAttribute<AssemblyProductShortAttribute>().Value;

        /// <summary>
        /// Gets the product application title.
        /// </summary>
        public static string Title => GetAttribute<AssemblyTitleAttribute>().Title;

        /// <summary>
        /// Gets the product powered-by display string.
        /// </summary>
        public static string PoweredByString => GetAttribute<AssemblyPoweredByLabelAttribute>().Value;

        /// <summary>
        /// Gets the version assembly for the current applet.
        /// </summary>
        /// <value>The version assembly.</value>
        private static Assembly VersionAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        /// <summary>
        /// Gets the version assembly file version.
        /// </summary>
        /// <value>The version assembly file version.</value>
        private static FileVersionInfo VersionInfo => FileVersionInfo.GetVersionInfo(VersionAssembly.Location);
    }
}

using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ElteLix.PrintAgent.Updater.Utilities
{
	/// <summary>
    /// Provides access to application metadata that can be branded for different versions/partners.
	/// </summary>
	public static class BrandingHelper
	{
        /// <summary>
        /// Short name "PA" with "Updater" gives "PA Updater". A null or empty short name returns
        /// name unchanged.
        /// </summary>
        public static string GetBrandedName(string name)
        {
            string shortName = ProductShortName;
            return (!string.IsNullOrEmpty(shortName)) ? shortName + " " + name : name;
        }

		/// <summary>
        /// Additional comments about the file. Available in VersionInfo.Comments or the Version.Comments file properties.
		/// </summary>
        public static string Comments { get { return VersionInfo.Comments; } }
		/// <summary>
        /// The names of all companies or individuals that produced the file. Available in VersionInfo.CompanyName or the Version.CompanyName file properties.
		/// </summary>
		public static string CompanyName { get { return VersionInfo.CompanyName; } }
		/// <summary>
        /// All copyright notices that apply to the file. Available in VersionInfo.LegalCopyright or the Version.LegalCopyright file properties.
		/// </summary>
        public static string Copyright { get { return VersionInfo.LegalCopyright; } }
		/// <summary>
        /// The name of the product associated with the file. Available in VersionInfo.ProductName or the Version.ProductName file properties.
		/// </summary>
        public static string ProductName { get { return VersionInfo.ProductName; } }
        /// <summary>
        /// The short name of the product associated with the file.
        /// </summary>
        public static string ProductShortName
        {
            get
            {
                // Matched by type name, so the attribute may be defined in any assembly without a
                // reference. SingleOrDefault throws if two attributes share that name.
                var versionAttribute = VersionAssembly.GetCustomAttributes(false).SingleOrDefault(attribute => attribute.GetType().Name == "AssemblyProductShortAttribute");
                if (versionAttribute != null)
                {
                    // Older attribute classes name the property ProductShort, the newer ones Value.
                    var map = versionAttribute.GetType().GetProperty("ProductShort") ?? versionAttribute.GetType().GetProperty("Value");
                    if (map != null && map.CanRead)
                        return (string)map.GetValue(versionAttribute, null);
                }
                // Null when the attribute or a readable ProductShort property is missing.
                return null;
            }
        }
		/// <summary>
		/// Gets the application's calculated name.
		/// </summary>
        public static string Title { get { return VersionAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false).Cast<AssemblyTitleAttribute>().Single().Title; } }

		#region Private helpers

        /// <summary>
        /// The entry assembly is null under an unmanaged host; this library's assembly is used
        /// then.
        /// </summary>
        private static Assembly VersionAssembly { get { return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); } }
        /// <summary>
        /// Not cached: each property reads the version resource from the file again.
        /// </summary>
        private static FileVersionInfo VersionInfo { get { return FileVersionInfo.GetVersionInfo(VersionAssembly.Location); } }

		#endregion
	}
}

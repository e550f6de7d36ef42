/*
 * Gives descriptions that come from the application assembly's string resources: the key passed to
 * the constructor is resolved once, when the attribute is built, and the resulting text is handed
 * to DescriptionAttribute.
 */
using System.ComponentModel;
using System.Resources;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Attributes
{
    using System;
    using System.Reflection;
    using System.Resources;

    [AttributeUsage(AttributeTargets.All)]
    internal class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string key) : base(Localize(key)) { }

        private static string Localize(string key)
        {
            return ResourceManager.Value.GetString(key);
        }

        /// <summary>
        /// Shared by every instance and created on the first lookup; a key with no matching
        /// resource yields null text.
        /// </summary>
        private static readonly Lazy<ResourceManager> ResourceManager =
            new Lazy<ResourceManager>(GetResourceManager);

        private static ResourceManager GetResourceManager()
        {
            return new ResourceManager(
                "ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties.Resources",
                Assembly.GetAssembly(typeof(App)));
        }
    }
}

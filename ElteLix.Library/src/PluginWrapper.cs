/*
 * Finds plugin implementations of a type by scanning every dll file under a directory, including
 * subdirectories, and creating an instance of each non-abstract class assignable to that type.
 * LoadPlugin requires exactly one match, and PluginWrapper stores that single instance for derived
 * classes at construction.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using ElteLix.Library.Properties;
using System.Globalization;

namespace ElteLix.Library
{
    public static class PluginHelper
    {
        public static T LoadPlugin<T>(string path) where T : class
        {
            var plugins = LoadPlugins<T>(path);
            // Zero matches or more than one both throw, naming the type and the path.
            if (plugins.Count != 1)
            {
                throw new PSException(String.Format(CultureInfo.CurrentCulture,
                    SR.ErrorPluginTypeNotFound, typeof(T).Name, path));
            }
            return plugins[0];
        }

        public static IList<T> LoadPlugins<T>(string path) where T : class
        {
            Type pluginType = typeof(T);

            Log.ReportInfo(
                "[PluginHelper.LoadPlugins] Loading plugins for type '{0}' from '{1}'.",
                pluginType.Name, path);

            var plugins = Directory
                .EnumerateFiles(path, "*.dll", SearchOption.AllDirectories)
                .Select(fileName => AssemblyHelper.LoadAssemblySafe(fileName, false))
                .SelectMany(assembly => AssemblyHelper.GetExportedTypesSafe(assembly))
                .Where(type => type.IsClass && !type.IsAbstract && pluginType.IsAssignableFrom(type))
                .Select(type => (T)Activator.CreateInstance(type))
                .ToList();

            Log.ReportInfo("[PluginHelper.LoadPlugins] Loaded plugins for type '{0}'.", pluginType.Name);
            return plugins;
        }
    }

    public abstract class PluginWrapper<T>
        where T : class
    {
        protected T Plugin { get; set; }

        protected PluginWrapper(string path)
        {
            this.Plugin = PluginHelper.LoadPlugin<T>(path);
        }
    }
}

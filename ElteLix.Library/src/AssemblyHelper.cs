/*
 * Wraps reflection calls that read an assembly's name, list its exported types and load it, so
 * failures become logged warnings or fallback values rather than exceptions. LoadAssemblySafe
 * either loads straight from the path or first resolves the file to an AssemblyName through
 * GetAssemblyNameSafe, and returns null when loading fails.
 */
using System;
using System.IO;
using System.Reflection;

namespace ElteLix.Library
{
    internal static class AssemblyHelper
    {
        #region Public Methods

        public static AssemblyName GetAssemblyNameSafe(string fileName)
        {
            try
            {
                return AssemblyName.GetAssemblyName(fileName);
            }
            catch (ArgumentException)
            {
                // On ArgumentException the fallback name carries only the path in CodeBase. Other
                // exceptions, such as BadImageFormatException for a non-.NET file, are not caught
                // here and reach the handlers in LoadAssemblySafe.
                return new AssemblyName() { CodeBase = fileName };
            }
        }

        public static Type[] GetExportedTypesSafe(Assembly assembly)
        {
            if (assembly != null)
            {
                try
                {
                    return assembly.GetExportedTypes();
                }
                catch (Exception e)
                {
                    Log.ReportWarning("[AssemblyHelper.GetExportedTypesSafe] Failed to get the exported types from the assembly '{0}'. {1}", assembly.FullName, e.Message);
                }
            }

            // Returned both for a null assembly and when enumeration throws, so callers can always
            // iterate the result.
            return new Type[0];
        }

        public static Assembly LoadAssemblySafe(string fileName, bool useLoadFrom)
        {
            Assembly assembly = null;
            try
            {
                Log.ReportInfo("[AssemblyHelper.LoadAssemblySafe] Loading file '{0}'.", Path.GetFileName(fileName));

                // LoadFrom loads by path; the other branch loads by the identity read from the
                // file.
                if (useLoadFrom)
                {
                    assembly = Assembly.LoadFrom(fileName);
                }
                else
                {
                    AssemblyName assemblyName = GetAssemblyNameSafe(fileName);
                    Log.ReportInfo("[AssemblyHelper.LoadAssemblySafe] Loading assembly '{0}'.", assemblyName.FullName);
                    assembly = Assembly.Load(assemblyName);
                }

                Log.ReportInfo("[AssemblyHelper.LoadAssemblySafe] Loaded assembly from '{0}'.", assembly.Location);
            }
            catch (BadImageFormatException)
            {
                Log.ReportWarning("[AssemblyHelper.LoadAssemblySafe] Skipping non .NET dll '{0}'.", fileName);
            }
            catch (Exception e)
            {
                Log.ReportWarning("[AssemblyHelper.LoadAssemblySafe] Failed to load the assembly from '{0}'. {1}", fileName, e.Message);
            }

            // Null whenever either catch ran, so callers must check before use.
            return assembly;
        }

        #endregion
    }
}

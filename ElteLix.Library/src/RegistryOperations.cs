using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ElteLix.Library
{
    /// <summary>
    /// <see cref="Registry"/> operations, mostly static.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Constructor provided to indicate explicit intention to avoid instantiation.")]
    public sealed class RegistryOperations
    {
        private RegistryOperations()
        {
        }

        /// <summary>
        /// Creates specified registry key.
        /// </summary>
        /// <param name="keyName"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void CreateRegistryKey(string keyName)
        {
            using (Registry.LocalMachine.CreateSubKey(keyName))
            {
            }
        }
        
        /// <summary>
        /// Creates specified registry key, without throwing an exception if it fails.
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId="e", Justification="Exception details logged.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for NoThrow operation.")]
        public static bool CreateRegistryKeyNoThrow(string keyName)
        {
            var success = false;

            try
            {
                CreateRegistryKey(keyName);
                success = true;
            }
            catch (SystemException e)
            {
                Log.ReportWarning("[RegistryOperations.CreateRegistryKeyNoThrow] Failed to create '{0}' Registry key: {1}", keyName, e.Message);
            }

            return success;
        }

        /// <summary>
        /// Deletes registry key.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="recursive"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void DeleteRegistryKey(string keyName, bool recursive)
        {
            if (recursive)
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
            else
            {
                Registry.LocalMachine.DeleteSubKey(keyName);
            }
        }
        
        /// <summary>
        /// Gets sub-keys from specified registry key.
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static IEnumerable<string> GetSubKeyNames(string keyName)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (regKey != null)
                {
                    return regKey.GetSubKeyNames().AsEnumerable();
                }
            }

            return new string[0].AsEnumerable();
        }

        /// <summary>
        /// Opens an HKLM key for reading; null when it does not exist. The caller closes it.
        /// </summary>
        public static RegistryKey ReadRegistryKey(string keyName)
        {
            return Registry.LocalMachine.OpenSubKey(keyName);
        }

        /// <summary>
        /// Deletes registry key, without throwing an exception if it fails.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="recursive"></param>
        /// <returns>True if successful; otherwise false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for NoThrow operation.")]
        public static bool DeleteRegistryKeyNoThrow(string keyName, bool recursive)
        {
            var success = false;

            try
            {
                DeleteRegistryKey(keyName, recursive);
                success = true;
            }
            catch (SystemException e)
            {
                Log.ReportWarning("[RegistryOperations.DeleteRegistryKeyNoThrow] Failed to delete '{0}' Registry key: {1}", keyName, e.Message);
            }

            return success;
        }

        /// <summary>
        /// Deletes registry value.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "Use of Registry based lock is intentional to enable cross-process interoperation.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void DeleteRegistryValue(string keyName, string valueName)
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(keyName, true))
            {
                if (registryKey != null)
                {
                    registryKey.DeleteValue(valueName);
                }
            }
        }
        
        /// <summary>
        /// Deletes registry value, without throwing an exception if it fails.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns>True if successful; otherwise false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for NoThrow operation.")]
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "Use of Registry based lock is intentional to enable cross-process interoperation.")]
        public static bool DeleteRegistryValueNoThrow(string keyName, string valueName)
        {
            var success = false;

            try
            {
                DeleteRegistryValue(keyName, valueName);
                success = true;
            }
            catch (SystemException e)
            {
                Log.ReportWarning("[RegistryOperations.DeleteRegistryValueNoThrow] Failed to delete '{0}\\{1}' Registry value: {2}", keyName, valueName, e.Message);
            }

            return success;
        }

        /// <summary>
        /// Checks if registry key exists, beginning at HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static bool DoesRegistryKeyExist(string keyName)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return regKey != null;
            }
        }

        /// <summary>
        /// Checks if registry value exists, beginning at HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public static bool DoesRegistryValueExist(string keyName, string valueName)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return regKey != null && regKey.GetValue(valueName) != null;
            }
        }

        /// <summary>
        /// Reads registry value.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static object ReadRegistryValue(string keyName, string valueName)
        {
            var value = ReadRegistryValue(keyName, valueName, null);
            return value == null ? string.Empty : value;
        }

        /// <summary>
        /// Reads registry value.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for log-and-rethrow operation.")]
        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings", Justification = "Returns 'object' rather than specialized type as requested by caller.")]
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "Use of Registry based lock is intentional to enable cross-process interoperation.")]
        public static object ReadRegistryValue(string keyName, string valueName, object defaultValue)
        {
            var value = defaultValue;
            
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (regKey != null)
                    {
                        value = regKey.GetValue(valueName, defaultValue);
                    }
                }
            }
            catch (SystemException e)
            {
                Log.ReportWarning("[RegistryOperations.ReadRegistryValue] Failed to read '{0}\\{1}' Registry value: {2}", keyName, valueName, e.Message);
                throw;
            }

            return value;
        }

        /// <summary>
        /// Reads registry value names.
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for log-and-rethrow operation.")]
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "Use of Registry based lock is intentional to enable cross-process interoperation.")]
        public static string[] ReadRegistryValueNames(string keyName)
        {
            var valueNames = new string[0];
            
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (regKey != null)
                    {
                         valueNames = regKey.GetValueNames();
                    }
                }
            }
            catch (SystemException e)
            {
                Log.ReportWarning("[RegistryOperations.ReadRegistryValueNames] Failed to read '{0}' Registry: {1}", keyName, e.Message);
                throw;
            }

            return valueNames;
        }

        /// <summary>
        /// Writes specified data to the specified value name under the specified parent key of the local machine registry,
        /// optionally determining the value kind or throwing an exception if an error occurs.<para/>
        /// 
        /// If no specific value kind is specified, the value kind is determined implicitly from the value object.<para/>
        /// The value may be written as specified registry value kind, provided the value can be converted:<para/>
        /// For example, it is possible to specify that integer may be written as byte, int, long, string, etc.<para/>
        /// However it is not possible to specify that a string may be written as int, nor can an object be written as a byte.<para/>
        /// An exception is thrown if an invalid registry value kind conversion is specified.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="theValue"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void WriteRegistryValue(string keyName, string valueName, object theValue)
        {
            WriteRegistryValue(keyName, valueName, theValue, RegistryValueKind.Unknown, false);
        }
        
        /// <summary>
        /// Writes specified data to the specified value name under the specified parent key of the local machine registry,
        /// without determining the value kind and optionally throwing an exception if an error occurs.<para/>
        /// 
        /// If no specific value kind is specified, the value kind is determined implicitly from the value object.<para/>
        /// The value may be written as specified registry value kind, provided the value can be converted:<para/>
        /// For example, it is possible to specify that integer may be written as byte, int, long, string, etc.<para/>
        /// However it is not possible to specify that a string may be written as int, nor can an object be written as a byte.<para/>
        /// An exception is thrown if an invalid registry value kind conversion is specified.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="theValue"></param>
        /// <param name="throwOnNoKey"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void WriteRegistryValue(string keyName, string valueName, object theValue, bool throwOnNoKey)
        {
            WriteRegistryValue(keyName, valueName, theValue, RegistryValueKind.Unknown, throwOnNoKey);
        }

        /// <summary>
        /// Writes specified data to the specified value name under the specified parent key of the local machine registry,
        /// optionally determining the value kind and optionally throwing an exception if an error occurs.<para/>
        /// 
        /// If no specific value kind is specified, the value kind is determined implicitly from the value object.<para/>
        /// The value may be written as specified registry value kind, provided the value can be converted:<para/>
        /// For example, it is possible to specify that integer may be written as byte, int, long, string, etc.<para/>
        /// However it is not possible to specify that a string may be written as int, nor can an object be written as a byte.<para/>
        /// An exception is thrown if an invalid registry value kind conversion is specified.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="theValue"></param>
        /// <param name="valueKind"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void WriteRegistryValue(string keyName, string valueName, object theValue, RegistryValueKind valueKind)
        {
            WriteRegistryValue(keyName, valueName, theValue, valueKind, false);
        }

        /// <summary>
        /// Writes specified data to the specified value name under the specified parent key of the local machine registry,
        /// optionally determining the value kind and optionally throwing an exception if an error occurs.<para/>
        /// 
        /// If no specific value kind is specified, the value kind is determined implicitly from the value object.<para/>
        /// The value may be written as specified registry value kind, provided the value can be converted:<para/>
        /// For example, it is possible to specify that integer may be written as byte, int, long, string, etc.<para/>
        /// However it is not possible to specify that a string may be written as int, nor can an object be written as a byte.<para/>
        /// An exception is thrown if an invalid registry value kind conversion is specified.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="theValue"></param>
        /// <param name="valueKind"></param>
        /// <param name="throwOnNoKey"></param>
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "Use of Registry based lock is intentional to enable cross-process interoperation.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for log-and-rethrow operation.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static void WriteRegistryValue(string keyName, string valueName, object theValue, RegistryValueKind valueKind, bool throwOnNoKey)
        {
            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    if (registryKey != null)
                    {
                        // Unknown lets the value's type choose the kind (Mono only takes that from the
                        // two-argument form).
                        if (valueKind == RegistryValueKind.Unknown)
                        {
                            registryKey.SetValue(valueName, theValue);
                        }
                        else
                        {
                            registryKey.SetValue(valueName, theValue, valueKind);
                        }
                    }
                    else if (throwOnNoKey)
                    {
                        throw new SystemException(string.Format(CultureInfo.CurrentCulture, "Failed to open Registry key '{0}'.", keyName));
                    }
                    else
                    {
                        Log.ReportError("Failed to open Registry key '{0}'.", keyName);
                    }
                }
            }
            catch (SystemException e)
            {
                Log.ReportError("[RegistryOperations.WriteRegistryValue] Failed to write '{0}\\{1}' Registry value: {2}", keyName, valueName, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads registry value from remote client (Note: server and client may be the same).
        /// </summary>
        /// <param name="netBiosName"></param>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns>Returns null if sub-key is not found; otherwise value data.</returns>
        /// <exception cref="SystemException">Remote registry key and/or value could not be found; or thrown by remote registry client attempting to access local registry server.</exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Design decision to catch for log-and-rethrow operation.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static object ReadRemoteRegistryValue(string netBiosName, string keyName, string valueName)
        {
            try
            {
                using (var regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, netBiosName))
                {
                    using (var subKey = regKey.OpenSubKey(keyName))
                    {
                        return subKey == null ? null : subKey.GetValue(valueName);
                    }
                }
            }
            catch (SystemException e)
            {
                Log.ReportError("[RegistryOperations.ReadRemoteRegistryValue] Failed to read '\\\\{0}\\{1}\\{2}' Registry. Error: {3}", netBiosName, keyName, valueName, e.Message);
                throw;
            }
        }
    }
}

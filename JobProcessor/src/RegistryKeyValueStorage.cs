using System;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The Windows key-value store of LocalConfigImpl: values under HKLM SOFTWARE\ElteLix\PrintAgent
    /// (Main) and its Volatile subkey. The Mac hosts hand in their own store through
    /// LocalConfigImpl.KeyValueStorageFactory.
    /// </summary>
    public sealed class RegistryKeyValueStorage : IKeyValueStorage
    {
        private static string KeyName(StorageType storageType)
        {
            return storageType == StorageType.Volatile ? Constants.RegKeyNamePrintAgent + @"\Volatile" : Constants.RegKeyNamePrintAgent;
        }

        public string ReadString(StorageType storageType, string key, bool throwOnError = false)
        {
            var value = RegistryOperations.ReadRegistryValue(KeyName(storageType), key, null);
            if (value == null && throwOnError)
            {
                throw new IndexOutOfRangeException("string entry not found in the store");
            }
            return value?.ToString();
        }

        public void WriteString(StorageType storageType, string key, string value)
        {
            RegistryOperations.CreateRegistryKeyNoThrow(KeyName(storageType));
            RegistryOperations.WriteRegistryValue(KeyName(storageType), key, value ?? string.Empty);
        }
    }
}

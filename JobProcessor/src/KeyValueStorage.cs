using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Storage types.
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        /// Main storage.
        /// </summary>
        Main,
        /// <summary>
        /// Volatile storage.
        /// </summary>
        Volatile,
        /// <summary>
        /// Machine-wide storage (the Mac hosts' plist).
        /// </summary>
        Machine,
        /// <summary>
        /// Local storage (the Mac hosts' plist).
        /// </summary>
        Local
    }

    /// <summary>
    /// Interface for key-value storage operations.
    /// </summary>
    public interface IKeyValueStorage
    {
        /// <summary>
        /// Reads string value from the storage.
        /// </summary>
        /// <param name="storageType"> Type of storage.</param>
        /// <param name="key"> Value key.</param>
        /// <param name="throwOnError"> Ignore error and return null if false.</param>
        /// <returns> Value string.</returns>
        string ReadString(StorageType storageType, string key, bool throwOnError = false);

        /// <summary>
        /// Writes string value to the storage.
        /// </summary>
        /// <param name="storageType"> Type of storage.</param>
        /// <param name="key"> Value key.</param>
        /// <param name="value"> Value string.</param>
        void WriteString(StorageType storageType, string key, string value);
    }
}

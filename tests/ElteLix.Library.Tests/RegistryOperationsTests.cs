/*
 * Checks the RegistryOperations wrappers end to end under a unique key below SOFTWARE. It covers
 * reads before the key exists, typed writes and reads, listing names, and deleting values and
 * keys.
 */
using System;
using System.Linq;
using ElteLix.Library;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class RegistryOperationsTests
    {
        [Fact]
        public void WritesReadsListsAndDeletesMachineValues()
        {
            var root = @"SOFTWARE\ElteLixLibraryTests\" + Guid.NewGuid().ToString("N");
            var key = root + @"\Settings";
            try
            {
                // Before the key is created, its existence check is false and a read returns the
                // given default.
                Assert.False(RegistryOperations.DoesRegistryKeyExist(key));
                Assert.Equal("fallback", RegistryOperations.ReadRegistryValue(key, "Level", "fallback"));

                RegistryOperations.CreateRegistryKey(key);
                RegistryOperations.WriteRegistryValue(key, "Level", 7, RegistryValueKind.DWord);
                RegistryOperations.WriteRegistryValue(key, "Path", "/tmp/x");

                // A DWord value comes back as the integer 7.
                Assert.Equal(7, RegistryOperations.ReadRegistryValue(key, "Level"));
                // A missing value read without a default gives an empty string.
                Assert.Equal(string.Empty, RegistryOperations.ReadRegistryValue(key, "Missing"));
                Assert.Equal(new[] { "Level", "Path" }, RegistryOperations.ReadRegistryValueNames(key).OrderBy(n => n));
                // Subkey names are compared without regard to case.
                Assert.Contains("Settings", RegistryOperations.GetSubKeyNames(root), StringComparer.OrdinalIgnoreCase);

                RegistryOperations.DeleteRegistryValue(key, "Path");
                Assert.False(RegistryOperations.DoesRegistryValueExist(key, "Path"));
                // The NoThrow delete returns false when the value is already gone.
                Assert.False(RegistryOperations.DeleteRegistryValueNoThrow(key, "Path"));
            }
            finally
            {
                // The recursive delete of the root runs even when an assertion fails. The check
                // after it confirms that nothing is left.
                RegistryOperations.DeleteRegistryKeyNoThrow(root, true);
            }
            Assert.False(RegistryOperations.DoesRegistryKeyExist(root));
        }
    }
}

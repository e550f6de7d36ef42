using System;
using System.Diagnostics;
using System.IO;
using ElteLix.PrintAgent;
using Xunit;

namespace JobSender.Tests
{
    public class MacStoreTests
    {
        [Fact]
        public void MachinePasswordIsCreatedOnceEncryptedAndReadBack()
        {
            Assert.NotNull(MacHost.Server);
            var file = MachinePasswordManager.EncryptedPasswordFile;
            var before = File.ReadAllBytes(file);
            Assert.Equal(1, before[0]);
            Assert.Equal(1 + 16 + 32, before.Length);
            var mode = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("600", mode.StandardOutput.ReadToEnd().Trim());

            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
            var password = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword();
            Assert.Equal(24, password.Length);
            Assert.Equal(password, MachinePasswordManager.GetOrCreateGarnoDorMachinePassword());
            Assert.Equal(before, File.ReadAllBytes(file));
            Assert.DoesNotContain(password, File.ReadAllText(file));
        }

        [Fact]
        public void CommandWithMoreOutputThanThePipeHoldsCompletes()
        {
            var result = MacHelper.ExecuteCmd("/bin/sh", "-c \"yes | head -c 200000\"", 5000);

            Assert.False(result.TimedOut);
            Assert.Equal(200000, result.StdOut.Length);
        }

        [Fact]
        public void PlistStoreKeepsMainAndVolatileValues()
        {
            Assert.NotNull(MacHost.Server);
            var store = new KeyValueStorage();
            store.WriteString(StorageType.Volatile, "TestVolatile", "v1");
            store.WriteString(StorageType.Main, "TestMain", "m1");
            store.WriteString(StorageType.Main, "TestCleared", null);

            var reloaded = new KeyValueStorage();
            Assert.Equal("v1", reloaded.ReadString(StorageType.Volatile, "TestVolatile"));
            Assert.Null(reloaded.ReadString(StorageType.Main, "TestVolatile"));
            Assert.Equal("m1", reloaded.ReadString(StorageType.Main, "TestMain"));
            Assert.Equal("", reloaded.ReadString(StorageType.Main, "TestCleared"));
            Assert.Equal("http://127.0.0.1:" + MacHost.Server.BaseUri.Port + "/", reloaded.ReadString(StorageType.Main, "ServerUrl"));
            Assert.Equal("default", reloaded.ReadString("Missing", "default"));
            Assert.Equal(KeyValueStorage.ApplicationDataPath, reloaded.ReadString(StorageType.Main, "ApplicationDataPath"));
            Assert.Throws<IndexOutOfRangeException>(() => reloaded.ReadString(StorageType.Volatile, "Missing", true));
            Assert.Contains("<key>TestVolatile</key>", File.ReadAllText(KeyValueStorage.VolatileSettingsFile));
        }
    }
}

/*
 * Uninstalls the installed print agent by launching an external uninstaller chosen by the
 * configured agent type. Windows agents use a bundled installer executable that sits next to the
 * running assembly and is given silent uninstall switches. The Jalvitor agent uses msiexec on the
 * product code that MsiHelper looks up from a fixed MSI upgrade code. Execute returns true once
 * the process has started, without waiting for it to finish. It returns false when the uninstaller
 * can't be found or started, or when the agent type has no uninstall path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal sealed class UninstallAction : IAction
    {
        /// <summary>
        /// MSI upgrade code of the Jalvitor agent; it is resolved at uninstall time to the
        /// installed product code, which is what msiexec /x is given below.
        /// </summary>
        private const string JalvitorPrintAgentUpgradeCode = "{2777FA69-FEC8-4ECE-BF7B-66777E000000}";

        public string Name { get { return ActionNames.Uninstall; } }

        public bool Execute(object arg)
        {
            // Any agent type not listed here, such as Mac, falls out of the switch to the error
            // log and a false result.
            switch (LocalConfig.Current.PrintAgentType)
            {
                case PrintAgentType.Windows:
                    return UninstallPrintAgent(arg);
                case PrintAgentType.Jalvitor:
                    return UninstallJalvitorPrintAgent(arg);
            }

            Logger.LogError("[UninstallAction] (Execute) Uninstallation not supported for '{0}'", LocalConfig.Current.PrintAgentType);
            return false;
        }

        private bool UninstallPrintAgent(object arg)
        {
            // The uninstaller must sit in the same folder as the executing assembly; this is that
            // folder joined with the fixed executable name.
            string installerPath = Path.Combine(GetAssemblyFolder(), GetUninstaller());
            string installerArguments = " /silent /uninstall /ignoreagentversion";

            if (!File.Exists(installerPath))
            {
                Logger.LogError("[UninstallAction] (UninstallPrintAgent) Cannot find the installer at '{0}'", installerPath);
                return false;
            }
            try
            {
                Logger.Log("[UninstallAction] (UninstallPrintAgent) Start {0} {1}", installerPath, installerArguments);
                // Process.Start does not wait for the uninstaller, so a true result only means it
                // was launched, not that the uninstall succeeded.
                Process.Start(installerPath, installerArguments);
            }
            catch (Exception exc)
            {
                Logger.LogError("[UninstallAction] (UninstallPrintAgent) Failed to start the uninstaller - '{0}'", exc.Message);
                return false;
            }
            return true;
        }

        private bool UninstallJalvitorPrintAgent(object arg)
        {
            // Null or empty means no installed product is related to the upgrade code, so there is
            // nothing to hand to msiexec.
            var productId = MsiHelper.GetProductFromUpgradeCode(upgradeCode: JalvitorPrintAgentUpgradeCode);
            if (string.IsNullOrEmpty(productId))
            {
                Logger.LogError("[UninstallAction] (UninstallJalvitorPrintAgent) Failed to find JalvitorPrintAgent from msi upgrade code.");
                return false;
            }
            try
            {
                // In msiexec, /x removes the product identified by the code and /qn runs it with
                // no user interface.
                var msiArgs = string.Format(" /x {0} /qn", productId);

                Logger.Log("[UninstallAction] (UninstallJalvitorPrintAgent) Start msiexec.exe {0}", msiArgs);
                Process.Start("msiexec.exe", msiArgs);

            }
            catch (Exception exc)
            {
                Logger.LogError("[UninstallAction] (UninstallJalvitorPrintAgent) Failed to start the msiexec.exe - '{0}'", exc.Message);
                return false;
            }
            return true;
        }

        private static string GetAssemblyFolder()
        {
            // Location is the full file path of the assembly, so GetDirectoryName yields the
            // folder it was loaded from.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static string GetUninstaller()
        {
            return "GarnoDorInstaller.exe";
        }
    }

    /// <summary>
    /// Maps an MSI upgrade code to an installed product code through the Windows Installer API in
    /// msi.dll.
    /// </summary>
    internal static class MsiHelper
    {
        /// <summary>
        /// Values mirror the Win32 codes the MSI enumeration functions return; only ERROR_SUCCESS
        /// is tested here.
        /// </summary>
        private enum MSI_ERROR
        {
            ERROR_SUCCESS = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_MORE_ITEMS = 259,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_BAD_CONFIGURATION = 1610,
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern MSI_ERROR MsiEnumProductsW(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern MSI_ERROR MsiEnumRelatedProductsW(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        public static string GetProductFromUpgradeCode(string upgradeCode)
        {
            // A braced GUID is 38 characters (32 hex digits, 4 hyphens, 2 braces), plus 1 for the
            // native string terminator.
            const int GUID_SIZE_WITH_CURLY_BRACES = 38 + 1;

            var productCodeBuffer = new StringBuilder(GUID_SIZE_WITH_CURLY_BRACES);

            // Index 0 asks only for the first related product, so if several installed products
            // share the upgrade code, the rest are ignored. Any other result, such as
            // ERROR_NO_MORE_ITEMS when nothing is installed, falls through to null.
            if (MsiEnumRelatedProductsW(upgradeCode, 0, 0, productCodeBuffer) == MSI_ERROR.ERROR_SUCCESS)
            {
                // Cuts the buffer to exactly the 38 GUID characters so the returned string carries
                // no trailing terminator.
                productCodeBuffer.Length = GUID_SIZE_WITH_CURLY_BRACES - 1; // skip null
                return productCodeBuffer.ToString();
            }

            return null;
        }
    }
}

/*
 * Finds the product code of an installed Windows Installer product related to a given upgrade
 * code, calling msi.dll through P/Invoke and returning null when the lookup fails.
 */
using System;
using System.Text;


namespace ElteLix.ManagedPrintServices.Client.Agent
{
	static class MsiHelper
	{
		static class NativeMethods
		{
			/// <summary>
			/// Win32 error codes the msi.dll calls return; only ERROR_SUCCESS is tested.
			/// </summary>
			public enum MSI_ERROR
			{
				ERROR_SUCCESS = 0,
				ERROR_MORE_DATA = 234,
				ERROR_NO_MORE_ITEMS = 259,

				ERROR_INVALID_PARAMETER = 87,
				ERROR_BAD_CONFIGURATION = 1610,
			}

			[System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
			public static extern MSI_ERROR MsiEnumProductsW(int iProductIndex, System.Text.StringBuilder lpProductBuf);

			[System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
			public static extern MSI_ERROR MsiEnumRelatedProductsW(String lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);
		}
		public static String GetProductFromUpgradeCode(String upgradeCode)
		{
			var sb = new System.Text.StringBuilder(39); // RHS of UpgradeCode property in a GUID(38 + 1)
			// Index 0 asks only for the first related product; any other return code, such as
			// ERROR_NO_MORE_ITEMS, leads to null.
			NativeMethods.MSI_ERROR returnCode = NativeMethods.MsiEnumRelatedProductsW(upgradeCode, 0, 0, sb);

			if (returnCode == NativeMethods.MSI_ERROR.ERROR_SUCCESS)
			{
				sb.Length = 38;// Trim the returned product code
				return sb.ToString();
			}

			return null;
		}
	}
}

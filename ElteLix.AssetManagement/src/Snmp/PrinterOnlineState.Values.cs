using System;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Snmp
{
	public partial class PrinterOnlineState
	{
		/// <summary>
		/// The value under key as T, or null when it is missing or cannot be read as T.
		/// </summary>
		private static T? GetValue<T>(IAssetData assetData, string key) where T : struct
		{
			object value;
			if (assetData == null || !assetData.TryGetValue(key, out value) || value == null || value == DBNull.Value)
				return null;
			try
			{
				return (T)AssetData.ConvertValue(value, typeof(T));
			}
			catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
			{
				return null;
			}
		}
	}
}

using System;
using Microsoft.Win32;

namespace SyleTia.Utilities
{
	/// <summary>
	/// Reads the engine's installation settings from HKLM\SOFTWARE\RalleBex\&lt;key&gt;, in the
	/// 32-bit view its installer writes. A missing or unreadable key or value gives the default.
	/// </summary>
	internal static class IbRegistry
	{
		private const string Root = @"SOFTWARE\RalleBex\";

		public static bool GetBoolValue(string key, string valueName, bool defaultValue)
		{
			return GetValue(key, valueName, defaultValue, Convert.ToBoolean);
		}

		public static string GetStringValue(string key, string valueName, string defaultValue)
		{
			return GetValue(key, valueName, defaultValue, Convert.ToString);
		}

		public static int GetIntValue(string key, string valueName, int defaultValue)
		{
			return GetValue(key, valueName, defaultValue, Convert.ToInt32);
		}

		private static T GetValue<T>(string key, string valueName, T defaultValue, Func<object, T> convert)
		{
			try
			{
				using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var subKey = baseKey.OpenSubKey(Root + key))
				{
					var value = subKey?.GetValue(valueName);
					// A DWORD of 0 or 1 and the text "True"/"False" both read as a bool.
					if (value is string text && typeof(T) == typeof(bool) && int.TryParse(text, out int number))
						value = number;
					return value == null ? defaultValue : convert(value);
				}
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
	}
}

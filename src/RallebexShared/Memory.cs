using System;
using System.Reflection;
using HarmonyLib;

namespace RallebexShared
{
	/// <summary>
	/// Redirects one method to another through Lib.Harmony's own detour, which the library keeps
	/// internal.
	/// </summary>
	internal static class Memory
	{
		/// <summary>
		/// Returns null on success, or the text of the error.
		/// </summary>
		public static string DetourMethod(MethodBase original, MethodBase replacement)
		{
			try
			{
				var detour = typeof(Harmony).Assembly.GetType("HarmonyLib.PatchTools", true)
					.GetMethod("DetourMethod", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(MethodBase), typeof(MethodBase) }, null);
				detour.Invoke(null, new object[] { original, replacement });
				return null;
			}
			catch (Exception ex)
			{
				return (ex.InnerException ?? ex).Message;
			}
		}
	}
}

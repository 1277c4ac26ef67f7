namespace SyleTia.OpenFolder
{
	/// <summary>
	/// Keeps the DTE command with which the extension's own menu starts an open-folder build.
	/// </summary>
	internal static class BuildHook
	{
		private static string extensionDteCommand;

		public static void SetExtensionDteCommand(string dteCommand)
		{
			extensionDteCommand = dteCommand;
		}
	}
}

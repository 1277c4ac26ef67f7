using System;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SyleTia.Utilities
{
	/// <summary>
	/// Output window helpers. Every member must be called on the UI thread.
	/// </summary>
	internal static class VsUtils
	{
		/// <summary>
		/// Makes the pane active; a pane that does not exist is left alone. With showOutputWindow
		/// the Output window is brought forward too.
		/// </summary>
		public static void ActivateOutputPane(Guid pane, bool showOutputWindow = false)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ActivateOutputPane));
			if (Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow
				&& outputWindow.GetPane(ref pane, out IVsOutputWindowPane outputPane) == VSConstants.S_OK
				&& outputPane != null)
			{
				outputPane.Activate();
				if (showOutputWindow)
					ActivateOutputWindow();
			}
		}

		public static bool ShowOutputWindowBeforeBuild()
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowOutputWindowBeforeBuild));
			return (bool)Dte.Properties["Environment", "ProjectsAndSolution"].Item("ShowOutputWindowBeforeBuild").Value;
		}

		public static void ActivateOutputWindow()
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ActivateOutputWindow));
			Dte.ToolWindows.OutputWindow.Parent.Activate();
		}

		private static DTE2 Dte => (DTE2)Package.GetGlobalService(typeof(SDTE));
	}
}

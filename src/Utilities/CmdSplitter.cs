/*
 * Splits a process command line into an application path and an argument array, and adds string
 * and DTE helpers plus a set of static events. CmdSplitter breaks the text at spaces outside
 * double quotes, strips one pair of enclosing quotes from each token and drops empty tokens. The
 * DTE helpers must run on the UI thread.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyleTia.Utilities
{
	#region Splitter

	class CmdSplitter
	{
		public string ApplicationFullPath { get; private set; }
		public string[] ArgumentsArray { get; private set; }
		/// <summary>
		/// With no application name, the first token becomes the path and the rest become the
		/// arguments, so the command line must yield at least one token. For example, "C:\a
		/// b\x.exe" -v gives path C:\a b\x.exe and the argument -v. With a name, the name is
		/// trimmed and every token is an argument.
		/// </summary>
		public CmdSplitter(string lpApplicationName, string lpCommandLine)
		{
			string[] splittedLpCommandLine = SplitCommandLine(lpCommandLine).ToArray();
			ApplicationFullPath = lpApplicationName;
			if (ApplicationFullPath == null)
			{
				ApplicationFullPath = splittedLpCommandLine[0];
				ArgumentsArray = new string[splittedLpCommandLine.Length - 1];
				Array.Copy(splittedLpCommandLine, 1, ArgumentsArray, 0, splittedLpCommandLine.Length - 1);
			}
			else
			{
				ApplicationFullPath = ApplicationFullPath.Trim();
				ArgumentsArray = splittedLpCommandLine;
			}
		}

		/// <summary>
		/// Compares only the file name part of the path, ignoring case, and returns false when no
		/// path is known.
		/// </summary>
		public bool IsAppI(string appFilename)
		{
			if (string.IsNullOrEmpty(ApplicationFullPath))
			{
				return false;
			}
			return Path.GetFileName(ApplicationFullPath).EqualsCaseInsensitive(appFilename);
		}

		/// <summary>
		/// The quote flag lives in the closure and is toggled as Split scans each character, so a
		/// space ends a token only outside quotes. Consecutive spaces give empty pieces, which the
		/// Where drops.
		/// </summary>
		private static IEnumerable<string> SplitCommandLine(string commandLine)
		{
			bool inQuotes = false;

			return Split(commandLine, c => { if (c == '\"') inQuotes = !inQuotes; return !inQuotes && c == ' '; })
					.Select(arg => TrimMatchingQuotes(arg.Trim(), '\"'))
					.Where(arg => !string.IsNullOrEmpty(arg));
		}

		/// <summary>
		/// Yields the text between splitter characters, leaving those characters out, and always a
		/// final piece after the last one, which may be empty.
		/// </summary>
		private static IEnumerable<string> Split(string str, Func<char, bool> controller)
		{
			int nextPiece = 0;

			for (int c = 0; c < str.Length; c++)
			{
				if (controller(str[c]))
				{
					yield return str.Substring(nextPiece, c - nextPiece);
					nextPiece = c + 1;
				}
			}

			yield return str.Substring(nextPiece);
		}

		/// <summary>
		/// Strips quotes only when both ends carry one, so a lone quote or an inner quote is kept.
		/// </summary>
		private static string TrimMatchingQuotes(string input, char quote)
		{
			if ((input.Length >= 2) && (input[0] == quote) && (input[input.Length - 1] == quote))
			{
				return input.Substring(1, input.Length - 2);
			}
			return input;
		}
	}
	#endregion // Splitter

	public static class ExtensionMethods
	{
		#region String
		public static bool EqualsCaseInsensitive(this string str1, string str2)
		{
			return String.Equals(str1, str2, StringComparison.OrdinalIgnoreCase);
		}
		#endregion // String

		#region DTE2
		/// <summary>
		/// Clears the build output pane and one more pane matched by a fixed GUID, then resets the
		/// build state in WpfTextViewCreationListener.
		/// </summary>
		public static void ClearPreviousOutput(this EnvDTE80.DTE2 dte)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearPreviousOutput));
			foreach (EnvDTE.OutputWindowPane p in dte.ToolWindows.OutputWindow.OutputWindowPanes)
			{
				if (p.Guid.EqualsCaseInsensitive(VSConstants.OutputWindowPaneGuid.BuildOutputPane_string)
					|| p.Guid == "{2032B126-7C8D-48AD-8026-0E0348004FC0}")
				{
					p.Clear();
				}
			}
            WpfTextViewCreationListener.ResetBuild();
        }

		/// <summary>
		/// An unknown command name raises ArgumentException, which is turned into false.
		/// </summary>
		public static bool IsCommandAvailable(this EnvDTE80.DTE2 dte, string command)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(IsCommandAvailable));
			try
			{
				return dte.Commands.Item(command, 0).IsAvailable;
			}
			catch (ArgumentException)
			{
			}
			return false;
		}

		/// <summary>
		/// Reads the IDE language setting as a culture identifier and returns that culture's ANSI
		/// code page.
		/// </summary>
		public static int GetVsCodepage(this EnvDTE80.DTE2 dte)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(GetVsCodepage));
			CultureInfo culture = new CultureInfo(Convert.ToInt32(dte.Properties["Environment", "International"].Item("Language").Value));

			return culture.TextInfo.ANSICodePage;
		}

		#endregion // DTE2
	}

	/// <summary>
	/// Static events raised with a null sender; each Raise method does nothing when no handler is
	/// attached.
	/// </summary>
	static class GlobalEvents

    {
        public static event EventHandler<CustomEventArgs.PredictiveExecutionEventArgs> PredictiveExecutionTaskCompleted;

        public static event EventHandler SolutionUpdateStarted;
        public static void RaiseSolutionUpdateStarted()
        {
            SolutionUpdateStarted?.Invoke(null, EventArgs.Empty);
        }

        public static event EventHandler BuildComplete; 
        public static void RaiseBuildComplete()
        {
            BuildComplete?.Invoke(null, null);
        }
    }
}

/*
 * Acts as the extension's AsyncPackage. It starts a Serilog file log, moves to the UI thread,
 * fetches DTE and the Output window service, and builds the options provider, build manager, menu
 * commands and text view listener in that order. It also keeps per-solution choices through
 * IVsPersistSolutionOpts: Visual Studio calls SaveUserOptions or LoadUserOptions, the persistence
 * object calls back with the key, and WriteUserOptions and ReadUserOptions stream the IsSuo flag
 * and command states. Those two methods must keep exactly the same binary layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE80;
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Serilog;
using SyleTia.Utilities;
using Task = System.Threading.Tasks.Task;

namespace SyleTia {
	/// <summary>
	/// The package Visual Studio loads: it sets up the log and joins the extension's parts, and
	/// keeps the per-solution options in the solution's user options.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
	[InstalledProductRegistration("#110", "#112", ExtensionVersion.AsString, IconResourceID = 400)]
	[ProvideOptionPage(typeof(GeneralOptionsPage), "RalleBex", "General", 106, 107, true, 113)]
	[ProvideOptionPage(typeof(IntegrationModePage), "RalleBex", "Integration Mode", 106, 108, true, 114)]
	[ProvideProfile(typeof(GeneralOptionsPage), "RalleBex", "General", 106, 107, true, DescriptionResourceID = 115)]
	[ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
	[ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
	[Guid(PackageGuidString)]
	public sealed class MenuCommandsPackage : AsyncPackage, IVsPersistSolutionOpts {
		public const string PackageGuidString = "6B3D7A2E-1C4F-4E8A-9F2B-5D6E7C8A9B01";
		/// <summary>
		/// Key for the per-solution options in the solution's user options. WriteUserOptions and
		/// ReadUserOptions ignore every other key, so renaming it leaves options saved under the
		/// old key unread.
		/// </summary>
		private const string SuoOptionKey = "RalleBexSuoCommands";

		/// <summary>
		/// The extension's log, in the user's temp folder.
		/// </summary>
		public static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "RalleBex", "VsExtension.log");

		private BuildManager buildManager;
		private MenuCommands menuCommands;

		protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) {
			// The logger is built before anything else so that messages from the later steps are
			// written. The Debug minimum keeps every message at Debug level and above.
			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.Debug()
				.Enrich.With(new ProcessIdInserter(), new ConditionalThreadId(), new SourceContextInserter())
				.WriteTo.File(LogFilePath,
					outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{ProcessId}{ThreadId}] {Level:u3} {MemberName}: {Message:lj}{NewLine}{Exception}")
				.CreateLogger();

			// The package may be loaded on a background thread (AllowsBackgroundLoading), so it
			// switches before fetching services and building its parts.
			await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
			var dte = await GetServiceAsync(typeof(SDTE)) as DTE2;
			// Assumes.Present throws if DTE could not be obtained. The Output window service is
			// not checked and is passed on as it came.
			Assumes.Present(dte);
			var outputWindow = await GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow;

			// OptionsProvider is set up before the other parts are built, and buildManager must
			// exist before RegisterAsync, which receives it.
			OptionsProvider.Initialize(this, dte);
			buildManager = new BuildManager(dte, outputWindow);
			menuCommands = new MenuCommands(this);
			await menuCommands.RegisterAsync(buildManager);
			WpfTextViewCreationListener.Register(this);
			Log.ForContext<MenuCommandsPackage>().MemberName().Information("Extension {Version} loaded", ExtensionVersion.AsString);
		}

		/// <summary>
		/// Either field is still null if InitializeAsync stopped early, so the null-conditional
		/// calls avoid a NullReferenceException during disposal.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				menuCommands?.Dispose();
				buildManager?.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// SavePackageUserOpts calls back into WriteUserOptions with SuoOptionKey to fill the
		/// stream; LoadPackageUserOpts likewise leads to ReadUserOptions.
		/// </summary>
		int IVsPersistSolutionOpts.SaveUserOptions(IVsSolutionPersistence pPersistence) {
			ThreadHelper.ThrowIfNotOnUIThread();
			return pPersistence.SavePackageUserOpts(this, SuoOptionKey);
		}

		int IVsPersistSolutionOpts.LoadUserOptions(IVsSolutionPersistence pPersistence, uint grfLoadOpts) {
			ThreadHelper.ThrowIfNotOnUIThread();
			return pPersistence.LoadPackageUserOpts(this, SuoOptionKey);
		}

		/// <summary>
		/// Writes IsSuo, the count of commands, then each command and whether it is handled.
		/// </summary>
		int IVsPersistSolutionOpts.WriteUserOptions(IStream pOptionsStream, string pszKey) {
			// A stream under another key holds nothing this package writes, so it is left alone
			// and success is reported.
			if (pszKey != SuoOptionKey)
				return VSConstants.S_OK;

			var options = OptionsProvider.Instance;
			using (var writer = new BinaryWriter(new StreamWrapper(pOptionsStream))) {
				writer.Write(options.IsSuo);
				// The count goes before the entries so the reader knows how many pairs follow. For
				// example, two commands are written as the bool, 2, then string and bool twice,
				// with each string length-prefixed by BinaryWriter.
				writer.Write(options.SuoCommandsState.Count);
				foreach (var state in options.SuoCommandsState) {
					writer.Write(state.Command);
					writer.Write(state.IsHandled);
				}
			}

			return VSConstants.S_OK;
		}

		int IVsPersistSolutionOpts.ReadUserOptions(IStream pOptionsStream, string pszKey) {
			if (pszKey != SuoOptionKey)
				return VSConstants.S_OK;

			using (var reader = new BinaryReader(new StreamWrapper(pOptionsStream))) {
				bool isSuo = reader.ReadBoolean();
				var states = new List<CommandState>();
				// Reads exactly as many command/flag pairs as the count says. A count of zero or
				// less gives an empty list, and a stream that ends early makes BinaryReader throw.
				for (int count = reader.ReadInt32(); count > 0; count--)
					states.Add(new CommandState(reader.ReadString(), reader.ReadBoolean()));

				// The options are set only after the whole stream has been read, so a read that
				// fails partway leaves the earlier options unchanged.
				OptionsProvider.Instance.IsSuo = isSuo;
				OptionsProvider.Instance.SuoCommandsState = states;
			}

			return VSConstants.S_OK;
		}
	}
}

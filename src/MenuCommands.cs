/*
 * Registers the extension's menu commands with Visual Studio and steers each IDE build down one of
 * three paths: BuildManager, the IDE's own build with the hooks running a MimBuilder alongside it,
 * or the IDE build left alone. RegisterAsync must run first; it gets the IDE services, subscribes
 * the command, hook and BuildManager events, adds the menu commands and advises solution update
 * events. OnCommandEventsBeforeExecute looks at each IDE command before it runs; it can block it,
 * forward it to BuildManager, or arm interceptionState. UpdateSolution_Begin turns an armed state
 * into a running MimBuilder. UpdateSolution_Done, UpdateSolution_Cancel and NetHookHelper_EndBuild
 * stop that builder, sharing mimBuilder, buildCts and buildCompleteEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using SyleTia.BuildCommon;
using SyleTia.Hook;
using SyleTia.OpenFolder;
using SyleTia.Utilities;
using Microsoft;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace SyleTia {
	/// <summary>
	/// Does two jobs: it handles its own menu commands, and as IVsUpdateSolutionEvents it receives
	/// every solution build's begin, done and cancel callbacks once RegisterAsync has advised it.
	/// </summary>
	internal sealed class MenuCommands : IDisposable, IVsUpdateSolutionEvents {
		/// <summary>
		/// IDs within CommandSet; OnMenuCommand, TryGetBuildCommand and EnableCommand switch on
		/// these values, so each must stay distinct.
		/// </summary>
		public const int cmdBuildSolution = 8192;
		public const int cmdRebuildSolution = 8193;
		public const int cmdCleanSolution = 8194;
		public const int cmdDebugProject = 8208;
		public const int cmdBuildProject = 8209;
		public const int cmdRebuildProject = 8210;
		public const int cmdCleanProject = 8211;
		public const int cmdStopBuild = 8256;
		public const int cmdOpenMonitor = 8272;
		public const int cmdNextErr = 8304;
		public const int cmdPrevErr = 8305;
		public const int cmdNextWarn = 8320;
		public const int cmdPrevWarn = 8321;
		public const int cmdBatchBuild = 8224;
		public const int cmdSolutionSettings = 8225;
		public const int cmdAgentSettings = 8288;
		public const int cmdCtxBuildProject = 8336;
		public const int cmdCtxRebuildProject = 8337;
		public const int cmdCtxCleanProject = 8338;
		public const int cmdExtensionSettings = 8384;
		public const int cmdHelpIbCom = 8366;
		public const int cmdHelpOnline = 8352;
		public const int cmdHelpSupport = 8368;
		public const int cmdHelpContactUs = 8353;
		public const int cmdHelpAbout = 8289;

		/// <summary>
		/// AddCommand uses this set when none is passed, and only commands registered that way are
		/// added to ibMenuCommands.
		/// </summary>
		public static readonly Guid CommandSet = new Guid("58bd512f-af00-4a2c-8a4a-0fc3b9b01988");
		/// <summary>
		/// Folds Class View and "only project" command names into the selection commands, so later
		/// lookups see one name. For example "Build.BuildOnlyProject" becomes
		/// "Build.BuildSelection", which vs2cmd then maps to cmdCtxBuildProject.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, string> contextMenuMap = new Dictionary<string, string> {
			{ "ClassViewContextMenus.ClassViewProject.Build", "Build.BuildSelection" },
			{ "ClassViewContextMenus.ClassViewProject.Rebuild", "Build.RebuildSelection" },
			{ "ClassViewContextMenus.ClassViewProject.Clean", "Build.CleanSelection" },
			{ "ClassViewContextMenus.ClassViewProject.Debug.Startnewinstance", "Debug.Start" },
			{ "Build.BuildOnlyProject", "Build.BuildSelection" },
			{ "Build.RebuildOnlyProject", "Build.RebuildSelection" },
			{ "Build.CleanOnlyProject", "Build.CleanSelection" }
		};

		/// <summary>
		/// Read both ways: forward in OnCommandEventsBeforeExecute, and in reverse by value in
		/// TryGetBuildCommand, where FirstOrDefault takes the first matching key. Each ID should
		/// therefore appear once.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, int> vs2cmd = new Dictionary<string, int> {
			{ "Build.BuildSolution", cmdBuildSolution },
			{ "Build.RebuildSolution", cmdRebuildSolution },
			{ "Build.CleanSolution", cmdCleanSolution },
			{ "Build.BuildSelection", cmdCtxBuildProject },
			{ "Build.RebuildSelection", cmdCtxRebuildProject },
			{ "Build.CleanSelection", cmdCtxCleanProject },
			{ "Build.BatchBuild", cmdBatchBuild },
			{ "Debug.Start", cmdDebugProject }
		};

		/// <summary>
		/// In open folder mode these commands replace the names from TryGetBuildCommand when the
		/// IDE reports them available. IDs not listed, such as the context-menu ones, keep the name
		/// from TryGetBuildCommand.
		/// </summary>
		private static readonly IReadOnlyDictionary<int, string> cmd2Cmake2017 = new Dictionary<int, string> {
			{ cmdBuildSolution, "CMake.CMake.BuildAll" },
			{ cmdRebuildSolution, "CMake.CMake.RebuildAll" },
			{ cmdCleanSolution, "CMake.CMake.CleanAll" },
			{ cmdBuildProject, "CMake.Build.First" }
		};

		/// <summary>
		/// The only "Build." commands OnCommandEventsBeforeExecute lets run while
		/// buildManager.IsRallebexing is true; every other "Build." command is cancelled with a
		/// message.
		/// </summary>
		private static readonly IEnumerable<string> enabledDuringBuild = new List<string> {
			"Build.Cancel",
			"CMake.CMake.CancelBuild",
			"Build.SolutionConfigurations",
			"Build.SolutionPlatforms"
		};

		/// <summary>
		/// Text shown in the ActionInProgress message; a name not listed is shown as the raw
		/// command name.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, string> commandTextDictionary = new Dictionary<string, string> {
			{ "Build.BuildSolution", "Build Solution" },
			{ "Build.RebuildSolution", "Rebuild Solution" },
			{ "Build.CleanSolution", "Clean Solution" },
			{ "Build.BuildSelection", "Build Project" },
			{ "Build.RebuildSelection", "Rebuild Project" },
			{ "Build.CleanSelection", "Clean Project" },
			{ "Build.BatchBuild", "Batch Build..." },
			{ "Debug.Start", "Start Debugging" }
		};

		private readonly AsyncPackage package;
		/// <summary>
		/// Makes the read-and-clear in ResetMimBuilder atomic, so when the end hook and
		/// UpdateSolution_Done race, at most one of them receives a given builder.
		/// </summary>
		private readonly object mimBuilderLock = new object();
		/// <summary>
		/// Manual-reset and unsignaled at first. UpdateSolution_Begin resets it before a builder
		/// starts, BuildManager_BuildComplete sets it, and NetHookHelper_EndBuild blocks on it.
		/// </summary>
		private readonly ManualResetEvent buildCompleteEvent = new ManualResetEvent(false);
		/// <summary>
		/// Holds only the commands added under CommandSet; UpdateCommands refreshes these, and
		/// BuildManagerCommand disables one of them.
		/// </summary>
		private readonly List<OleMenuCommand> ibMenuCommands = new List<OleMenuCommand>();
		private BuildManager buildManager;
		private IVsSolution vsSolution;
		private DTE2 dte;
		private Events events;
		private CommandEvents commandEvents;
		private Commands2 commands;
		private uint solutionUpdateCookie;
		private NotifyIcon notifyIcon;
		private MimBuilder mimBuilder;
		/// <summary>
		/// Cycles Ignore, then Intercept (set in OnCommandEventsBeforeExecute), then Intercepted
		/// (set once UpdateSolution_Begin has started a builder), then back to Ignore in
		/// UpdateSolution_Done.
		/// </summary>
		private InterceptionState interceptionState;
		/// <summary>
		/// Captured when a command is armed for interception and passed to the MimBuilder created
		/// in UpdateSolution_Begin.
		/// </summary>
		private BuildManager.BuildFlags buildFlags;
		private CancellationTokenSource buildCts;
		/// <summary>
		/// Cleared at each UpdateSolution_Begin, so UpdateSolution_Cancel acts at most once per
		/// build.
		/// </summary>
		private bool buildCancelled;
		/// <summary>
		/// Both this and cancelBuildTask are created only by UpdateSolution_Cancel when VS did not
		/// accept the build; the shutdown task in UpdateSolution_Done consumes them and clears
		/// them.
		/// </summary>
		private CancellationTokenSource cancelBuildDelay;
		private JoinableTask cancelBuildTask;
		/// <summary>
		/// Set by UpdateSolution_Done; the next intercepted UpdateSolution_Begin joins it first, so
		/// the previous builder is disposed before the hooks are initialized again.
		/// </summary>
		private JoinableTask buildShutdownTask;
		/// <summary>
		/// StartSlnBuild sets this just before running the IDE command.
		/// OnCommandEventsBeforeExecute recognizes that command, clears the field and intercepts it
		/// unconditionally.
		/// </summary>
		private string slnBuildCommand;
		private OleMenuCommandService commandService;

		/// <summary>
		/// Only stores the package; nothing works until RegisterAsync has completed.
		/// </summary>
		public MenuCommands(AsyncPackage package) {
			this.package = package ?? throw new ArgumentNullException(nameof(package));
			interceptionState = InterceptionState.Ignore;
		}

		public enum InterceptionState {
			Ignore,
			Intercept,
			Intercepted
		}

		/// <summary>
		/// Builds a context logger on each access.
		/// </summary>
		private static ILogger Log => Serilog.Log.ForContext<MenuCommands>();

		/// <summary>
		/// The cookie is non-zero only after AdviseUpdateSolutionEvents has run, so a registration
		/// that failed earlier skips the unadvise. The call is made synchronously from the main
		/// thread through JoinableTaskFactory.Run.
		/// </summary>
		public void Dispose() {
			if (solutionUpdateCookie != 0) {
				ThreadHelper.JoinableTaskFactory.Run(async () => {
					await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
					if (await package.GetServiceAsync(typeof(SVsSolutionBuildManager)) is IVsSolutionBuildManager solutionBuildManager)
						solutionBuildManager.UnadviseUpdateSolutionEvents(solutionUpdateCookie);
				});
			}

			NetHookHelper.CreateProcessInjectionFailed -= OnCreateProcessInjectionFailed;
			NetHookHelper.EndBuild -= NetHookHelper_EndBuild;
			if (buildManager != null) {
				buildManager.ShowTaskOutputHandler -= BuildManager_ShowTaskOutput;
				buildManager.BuildCompleteHandler -= BuildManager_BuildComplete;
			}

			notifyIcon?.Dispose();
		}

		/// <summary>
		/// Every command shares OnMenuCommand and OnBeforeQueryStatus, which dispatch on
		/// CommandID.ID. Any explicit commandSet keeps the command out of ibMenuCommands, even one
		/// equal to CommandSet, because only HasValue is tested.
		/// </summary>
		private void AddCommand(OleMenuCommandService commandService, int CommandID, Guid? commandSet = null) {
			var menuCommandID = new CommandID(commandSet ?? CommandSet, CommandID);
			var menuItem = new OleMenuCommand(OnMenuCommand, menuCommandID);
			menuItem.BeforeQueryStatus += OnBeforeQueryStatus;
			commandService.AddCommand(menuItem);
			if (!commandSet.HasValue)
				ibMenuCommands.Add(menuItem);
		}

		/// <summary>
		/// The steps run in order on the main thread. If no menu command service is returned, no
		/// menu commands are added, but the events are still hooked. Any exception is logged and
		/// rethrown to the caller.
		/// </summary>
		public async Task RegisterAsync(BuildManager buildManager) {
			try {
				await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

				Notify("InitializeAsync SwitchToMainThreadAsync");
				vsSolution = await package.GetServiceAsync(typeof(SVsSolution)) as IVsSolution;
				dte = await package.GetServiceAsync(typeof(SDTE)) as DTE2;
				// Throws when DTE is missing, so the rest of the class can use dte without null
				// checks.
				Assumes.Present(dte);
				this.buildManager = buildManager;
				this.buildManager.ShowTaskOutputHandler += BuildManager_ShowTaskOutput;
				this.buildManager.BuildCompleteHandler += BuildManager_BuildComplete;
				commands = dte.Commands as Commands2;
				events = dte.Events;

				await VsPropertyOverrideService.Instance.RegisterAsync(dte);
				await ErrorListService.Instance.RegisterAsync(package, dte);
				// The CommandEvents object is kept in a field so that it, and the BeforeExecute
				// subscription, are not collected while the package lives.
				commandEvents = events.get_CommandEvents();
				commandEvents.BeforeExecute += OnCommandEventsBeforeExecute;
				NetHookHelper.CreateProcessInjectionFailed += OnCreateProcessInjectionFailed;
				NetHookHelper.EndBuild += NetHookHelper_EndBuild;
				commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
				if (commandService != null) {
					AddCommand(commandService, cmdBuildSolution);
					AddCommand(commandService, cmdRebuildSolution);
					AddCommand(commandService, cmdCleanSolution);
					AddCommand(commandService, cmdDebugProject);
					AddCommand(commandService, cmdBuildProject);
					AddCommand(commandService, cmdRebuildProject);
					AddCommand(commandService, cmdCleanProject);
					AddCommand(commandService, cmdStopBuild);
					AddCommand(commandService, cmdNextErr);
					AddCommand(commandService, cmdPrevErr);
					AddCommand(commandService, cmdNextWarn);
					AddCommand(commandService, cmdPrevWarn);
					AddCommand(commandService, cmdBatchBuild);
					AddCommand(commandService, cmdSolutionSettings);
					AddCommand(commandService, cmdAgentSettings);
					AddCommand(commandService, cmdExtensionSettings);
					AddCommand(commandService, cmdCtxBuildProject);
					AddCommand(commandService, cmdCtxRebuildProject);
					AddCommand(commandService, cmdCtxCleanProject);
					AddCommand(commandService, cmdOpenMonitor);
					AddCommand(commandService, cmdHelpIbCom);
					AddCommand(commandService, cmdHelpOnline);
					AddCommand(commandService, cmdHelpSupport);
					AddCommand(commandService, cmdHelpContactUs);
					AddCommand(commandService, cmdHelpAbout);
				}

				// Registers this instance for build begin, done and cancel callbacks; Dispose uses
				// the cookie to unregister.
				if (await package.GetServiceAsync(typeof(SVsSolutionBuildManager)) is IVsSolutionBuildManager solutionBuildManager)
					solutionBuildManager.AdviseUpdateSolutionEvents(this, out solutionUpdateCookie);
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Releases a NetHookHelper_EndBuild that is waiting, then re-evaluates every own command,
		/// which re-enables a build command that BuildManagerCommand disabled.
		/// </summary>
		private void BuildManager_BuildComplete(object sender, EventArgs e) {
			buildCompleteEvent.Set();
			UpdateCommands();
		}

		/// <summary>
		/// When the build processor shows the task output itself, the build pane is activated and
		/// CancelProcessing tells BuildManager to skip its own handling. A null BuildProcessor
		/// yields false, so nothing changes.
		/// </summary>
		private void BuildManager_ShowTaskOutput(int taskId, out bool CancelProcessing) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildManager_ShowTaskOutput));
			CancelProcessing = false;
			if (WpfTextViewCreationListener.BuildProcessor?.ShowTaskOutput(taskId) ?? false) {
				VsUtils.ActivateOutputPane(VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid, true);
				CancelProcessing = true;
			}
		}

		/// <summary>
		/// Logs and runs a DTE command. Exceptions from DTE propagate; callers catch only the ones
		/// they expect.
		/// </summary>
		private void ExecuteCommand(string CommandName, string CommandArgs = "") {
			Log.Information("{CommandName} {CommandArgs}", CommandName, CommandArgs);
			dte.ExecuteCommand(CommandName, CommandArgs);
		}

		/// <summary>
		/// Cancels the running IDE build before the blocking message box is shown, and appends the
		/// hook's exception text to the message.
		/// </summary>
		private void OnCreateProcessInjectionFailed(string exceptionMessage) {
			ExecuteCommand("Build.Cancel");
			MessageBox.Show(UserStrings.BuildProcessFailed + exceptionMessage,
				UserStrings.ExtensionCaption,
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
		}

		/// <summary>
		/// Runs before every IDE command. It returns early when another handler has already
		/// cancelled the command or in open folder mode, where builds are started through
		/// StartCmakeBuild instead.
		/// </summary>
		[SuppressMessage("ReSharper", "RedundantAssignment")]
		private void OnCommandEventsBeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(OnCommandEventsBeforeExecute));
			try {
				if (CancelDefault || OptionsProvider.IsOpenfolderMode())
					return;

				// Unknown commands come back as null from GetCommandName and are left to run.
				var CommandName = GetCommandName(Guid, ID);
				if (string.IsNullOrEmpty(CommandName))
					return;

				if (contextMenuMap.TryGetValue(CommandName, out var mappedCommandName))
					CommandName = mappedCommandName;

				// A match means this is the command StartSlnBuild just issued. Clearing the field
				// signals StartSlnBuild, and the command is treated as intercepted regardless of
				// GetCommandState.
				bool fromSlnCommand = CommandName == slnBuildCommand;
				if (fromSlnCommand)
					slnBuildCommand = null;

				// For example, Build.BuildSolution during a build is cancelled with "Build
				// Solution" in the message, while Build.Cancel goes through. Debug.Start does not
				// start with "Build." and is never blocked here.
				if (CommandName.StartsWith("Build.") && !enabledDuringBuild.Contains(CommandName) && buildManager.IsRallebexing) {
					CancelDefault = true;
					if (!commandTextDictionary.TryGetValue(CommandName, out string commandText))
						commandText = CommandName;

					MessageBox.Show(string.Format(UserStrings.ActionInProgress, commandText),
						UserStrings.ExtensionCaption, 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Information);
					return;
				}

				// GetCommandState is three-valued: null leaves the command and interceptionState
				// untouched, false resets the state to Ignore, and true routes the command to the
				// branches below.
				var isICommand = fromSlnCommand ? true : OptionsProvider.GetCommandState(CommandName);
				if (isICommand == null)
					return;

				// Disarms any earlier Intercept that never reached UpdateSolution_Begin, so it
				// cannot attach to an unrelated build.
				interceptionState = InterceptionState.Ignore;
				if (isICommand == true) {
					// With external integration, a command mapped in vs2cmd is cancelled in the
					// IDE and handed to BuildManager. Unmapped commands run unchanged.
					if (OptionsProvider.IsExternalIntegration) {
						if (vs2cmd.TryGetValue(CommandName, out var cmdId)) {
							CancelDefault = true;
							if (!fromSlnCommand)
								Log.BuildStartContext().Debug(dte.Solution.FullName);

							Log.MemberName("OnCommandEventsBeforeExecute")
								.Information("{CommandName} -> HandleCommand({CmdId:X})", CommandName, cmdId);
							BuildManagerCommand(cmdId, true);
							if (CommandName != "Build.BatchBuild")
								dte.ClearPreviousOutput();
						}
					} else if (CommandName != "Build.BatchBuild") {
						if (!fromSlnCommand)
							Log.BuildStartContext().Debug(dte.Solution.FullName);

						Log.MemberName("OnCommandEventsBeforeExecute").Information("{CommandName} -> Intercept", CommandName);
						interceptionState = InterceptionState.Intercept;
						buildFlags = BuildCommon.Commands.GetCommandBuildFlags(CommandName);
					}
				}
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// After handing the ID to BuildManager, a build-type command is disabled until
		/// UpdateCommands or the next query status re-evaluates it. Whether the fixed output pane
		/// comes to the front depends on AutoOpenIdeMonitor and the IDE's show-output setting.
		/// </summary>
		private void BuildManagerCommand(int cmdId, bool activateRallebexPane) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildManagerCommand));
			buildManager.HandleCommand(cmdId);
			if (activateRallebexPane) {
				bool activate = !buildManager.AutoOpenIdeMonitor && VsUtils.ShowOutputWindowBeforeBuild();
				VsUtils.ActivateOutputPane(new Guid("01139521-AC43-4366-AC1A-290229DC9E0B"), activate);
			}

			if (TryGetBuildCommand(cmdId, out _)) {
				var buildCommand = ibMenuCommands.FirstOrDefault(x => x.CommandID.ID == cmdId);
				if (buildCommand != null)
					buildCommand.Enabled = false;
			}
		}

		/// <summary>
		/// Commands.Item throws for an unknown GUID and ID pair; the exception becomes null so
		/// callers skip the command.
		/// </summary>
		private string GetCommandName(string Guid, int ID) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCommandName));
			try {
				return commands.Item(Guid, ID)?.Name;
			} catch {
				// ignored
			}

			return null;
		}

		/// <summary>
		/// Dispatch order: the settings command opens an options page, and stop uses the IDE cancel
		/// command when one exists. A build ID starts a CMake build in open folder mode, or an IDE
		/// build without external integration. Everything else, including a cancel that threw, goes
		/// to BuildManagerCommand.
		/// </summary>
		private void OnMenuCommand(object sender, EventArgs e) {
			try {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(OnMenuCommand));
				if (sender is OleMenuCommand command) {
					Log.MemberName(nameof(OnMenuCommand)).Information("{CommandId}", command.CommandID.ID);

					if (command.CommandID.ID == cmdExtensionSettings) {
						ExecuteCommand("Tools.Options", "9A1D78D4-ACDD-402D-B841-D002C06B6CF1");
						return;
					}

					if (command.CommandID.ID == cmdStopBuild && TryGetCancelCommand(out var dteCancelCommand))
					try {
						ExecuteCommand(dteCancelCommand);
						return;
					} catch {
						// ignored
					}

					// Returns true only for build-type IDs, so navigation, help and settings IDs
					// skip this block.
					if (TryGetBuildCommand(command.CommandID.ID, out var dteBuildCommand)) {
						Log.BuildStartContext().Debug(dte.Solution.FullName);
						dte.ClearPreviousOutput();

						if (OptionsProvider.IsOpenfolderMode()) {
							StartCmakeBuild(command.CommandID.ID);
							return;
						}

						if (!OptionsProvider.IsExternalIntegration) {
							StartSlnBuild(dteBuildCommand);
							return;
						}
					}

					Log.MemberName(nameof(OnMenuCommand)).Information("BuildManagerCommand({CmdId:X})", command.CommandID.ID);
					// dteBuildCommand is non-null only for build IDs, so the pane is shown for
					// builds and batch build but not for error navigation or help.
					BuildManagerCommand(command.CommandID.ID, dteBuildCommand != null || command.CommandID.ID == cmdBatchBuild);
				}
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Build.Cancel is preferred; the CMake cancel command is considered only in open folder
		/// mode and only when the IDE reports it available.
		/// </summary>
		private bool TryGetCancelCommand(out string dteCancelCommand) {
			dteCancelCommand = dte.IsCommandAvailable("Build.Cancel") ? "Build.Cancel" : null;
			if (dteCancelCommand == null && OptionsProvider.IsOpenfolderMode() && dte.IsCommandAvailable("CMake.CMake.CancelBuild"))
				dteCancelCommand = "CMake.CMake.CancelBuild";

			return dteCancelCommand != null;
		}

		/// <summary>
		/// Maps an own ID to the IDE command it mirrors. The solution and context IDs come from
		/// vs2cmd in reverse; for example cmdCtxBuildProject gives "Build.BuildSelection". The menu
		/// IDs cmdBuildProject, cmdRebuildProject and cmdCleanProject are spelled out, so both menu
		/// variants run the same IDE command.
		/// </summary>
		private bool TryGetBuildCommand(int extensionCommandId, out string dteBuildCommand) {
			switch (extensionCommandId) {
				case cmdBuildSolution:
				case cmdRebuildSolution:
				case cmdCleanSolution:
				case cmdDebugProject:
				case cmdCtxBuildProject:
				case cmdCtxRebuildProject:
				case cmdCtxCleanProject:
					dteBuildCommand = vs2cmd.FirstOrDefault(x => x.Value == extensionCommandId).Key;
					break;
				case cmdBuildProject:
					dteBuildCommand = "Build.BuildSelection";
					break;
				case cmdRebuildProject:
					dteBuildCommand = "Build.RebuildSelection";
					break;
				case cmdCleanProject:
					dteBuildCommand = "Build.CleanSelection";
					break;
				default:
					dteBuildCommand = null;
					return false;
			}

			return true;
		}

		/// <summary>
		/// The check after ExecuteCommand expects OnCommandEventsBeforeExecute to have cleared
		/// slnBuildCommand during the call. A COMException is only logged, and the field is always
		/// cleared on the way out.
		/// </summary>
		[SuppressMessage("ReSharper", "BadControlBracesIndent")]
		private void StartSlnBuild(string dteCommand) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(StartSlnBuild));
			try {
				slnBuildCommand = dteCommand;
				ExecuteCommand(dteCommand);
			} catch (COMException ex) {
				Log.Error(ex, "");
			}

			if (slnBuildCommand != null)
				Log.MemberName(nameof(StartSlnBuild)).Warning("DTE command hasn't been processed by OnCommandEventsBeforeExecute");

			slnBuildCommand = null;
		}

		/// <summary>
		/// BuildHook records the plain IDE name before any substitution. For example
		/// cmdBuildSolution records "Build.BuildSolution", but "CMake.CMake.BuildAll" runs when
		/// that command is available.
		/// </summary>
		private void StartCmakeBuild(int extensionCommandId) {
			try {
				TryGetBuildCommand(extensionCommandId, out var dteCommand);
				BuildHook.SetExtensionDteCommand(dteCommand);
				if (cmd2Cmake2017.TryGetValue(extensionCommandId, out var cmake2017Command) && dte.IsCommandAvailable(cmake2017Command))
					dteCommand = cmake2017Command;
				
				ExecuteCommand(dteCommand);
			} catch(COMException ex) {
				Log.Error(ex, "");
			}
		}

		private void OnBeforeQueryStatus(object sender, EventArgs e) {
			if (sender is OleMenuCommand command)
				UpdateCommand(command);
		}

		/// <summary>
		/// Called from query status and from UpdateCommands; exceptions are logged and rethrown.
		/// </summary>
		private void UpdateCommand(OleMenuCommand command) {
			try {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateCommand));
				command.Enabled = EnableCommand(command.CommandID.ID);
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Stop is enabled while a cancel command exists or BuildManager is building. While stop is
		/// enabled, batch build and every build ID are disabled. In open folder mode a build ID
		/// depends only on IDE command availability and never reaches DoQueryStatus. The settings
		/// command is always enabled. Other IDs must pass the IDE availability check where one
		/// applies, and then BuildManager decides.
		/// </summary>
		private bool EnableCommand(int extensionCommandId) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(EnableCommand));
			switch (extensionCommandId) {
				case cmdStopBuild:
					if (TryGetCancelCommand(out _))
						return true;
					
					return buildManager.IsRallebexing;
				
				case cmdBatchBuild:
					if (EnableCommand(cmdStopBuild) || OptionsProvider.IsOpenfolderMode() || dte.Solution.Projects.Count == 0)
						return false;

					break;
				case cmdExtensionSettings:
					return true;
				default:
					if (TryGetBuildCommand(extensionCommandId, out var dteBuildCommand)) {
						if (EnableCommand(cmdStopBuild))
							return false;

						if (OptionsProvider.IsOpenfolderMode()) {
							if (cmd2Cmake2017.TryGetValue(extensionCommandId, out var cmake2017Command)
								&& dte.IsCommandAvailable(cmake2017Command))
								return true;

							return dte.IsCommandAvailable(dteBuildCommand);
						}

						if (!dte.IsCommandAvailable(dteBuildCommand))
							return false;
					}

					break;
			}

			return buildManager.DoQueryStatus(extensionCommandId);
		}

		private void UpdateCommands() {
			foreach (var menuCommand in ibMenuCommands)
				UpdateCommand(menuCommand);
		}

		/// <summary>
		/// Acts only for an intercepted build. Taking the builder here leaves UpdateSolution_Done
		/// with null, so it skips waiting for output. StopBuild runs only if stopping the builder
		/// threw. The wait on buildCompleteEvent holds the hook until BuildManager reports
		/// completion.
		/// </summary>
		private void NetHookHelper_EndBuild(object sender, EventArgs e) {
			if (interceptionState != InterceptionState.Intercepted)
				return;

			if (!StopMimBuilder()) {
				ThreadHelper.JoinableTaskFactory.Run(async () => {
					await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
					buildManager.StopBuild();
				});
			}

			buildCompleteEvent.WaitOne();
			GlobalEvents.RaiseBuildComplete();
		}

		/// <summary>
		/// An armed build gets a MimBuilder; any other build first stops a leftover builder.
		/// Setting pfCancelUpdate to 1 cancels the IDE build. That happens silently when activation
		/// fails. When starting throws, the user is asked and may answer Yes to continue with a
		/// normal build; an OperationCanceledException gives no prompt.
		/// </summary>
		public int UpdateSolution_Begin([ComAliasName("Microsoft.VisualStudio.OLE.Interop.BOOL")] ref int pfCancelUpdate) {
			try {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateSolution_Begin));
				Log.MemberName("UpdateSolution_Begin").Debug("interceptionState: {InterceptionState}", interceptionState);

				buildCancelled = false;
				GlobalEvents.RaiseSolutionUpdateStarted();
				if (interceptionState == InterceptionState.Intercept) {
					// Disarms before the attempt, so a failed start does not leave Intercept set
					// for the next build.
					interceptionState = InterceptionState.Ignore;
					var solution = (Solution2)dte.Solution;
					var configuration = (SolutionConfiguration2)((SolutionBuild2)solution.SolutionBuild).ActiveConfiguration;
					// For example a configuration "Debug" on platform "x64" gives "Debug|x64".
					string solutionConfiguration = $"{configuration.Name}|{configuration.PlatformName}";
					Notify($"UpdateSolution_Begin ThreadHelper.CheckAccess: {ThreadHelper.CheckAccess()}\r\n{solution.FullName}\r\n{solutionConfiguration}");
					if (IbActivator.IsActivated(false)) {
						// The log name carries the current local time, so each intercepted build
						// gets its own name.
						NetHookHelper.ResetLog($@"c:\!temp\MsBuildPipe {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
						try {
							if (buildShutdownTask != null) {
								buildShutdownTask.Join();
								buildShutdownTask = null;
							}

							// Reset before the hooks start, so NetHookHelper_EndBuild waits for
							// this build's completion rather than seeing the previous Set.
							buildCompleteEvent.Reset();
							NetHookHelper.InitializeHooks();
							buildManager.InitDll();
							var buildCts = new CancellationTokenSource();
							var builder = new MimBuilder(buildManager,
								buildFlags,
								string.Empty,
								string.Empty,
								buildCts.Token,
								0,
								dte.GetVsCodepage());
							
							WpfTextViewCreationListener.StartRallebex(builder, true);
							// The field and mimBuilder are assigned only after StartRallebex
							// succeeds, so a failure leaves no half-started builder recorded;
							// ResetBuildParams clears them anyway.
							this.buildCts = buildCts;
							mimBuilder = builder;
							NetHookHelper.InitializeBuild(this.buildCts.Token, mimBuilder);
							interceptionState = InterceptionState.Intercepted;
							VsPropertyOverrideService.Instance.OverrideProperties();
						} catch (Exception ex) {
							Log.Error(ex, "");
							pfCancelUpdate = 1;
							ResetBuildParams();
							if (!(ex is OperationCanceledException)
								&& MessageBox.Show(string.Format(UserStrings.ContinueCommonBuild_1, ex.Message),
									UserStrings.ExtensionCaption,
									MessageBoxButtons.YesNo,
									MessageBoxIcon.Error) == DialogResult.Yes) {
								pfCancelUpdate = 0;
							}
						}
					} else {
						pfCancelUpdate = 1;
					}
				} else {
					if (!StopMimBuilder())
						buildManager.StopBuild();
				}

				// Runs for builds that go ahead. A build that is not intercepted resets the
				// text-view listener's build, and the error list is told which kind of build
				// started.
				if (pfCancelUpdate == 0) {
					if (interceptionState != InterceptionState.Intercepted)
						WpfTextViewCreationListener.ResetBuild();

					ErrorListService.Instance.OnBuildBegin(interceptionState == InterceptionState.Intercepted);
				}

				return VSConstants.S_OK;
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Clears the build fields and NetHookHelper's build state; the builder itself is not
		/// stopped or disposed here.
		/// </summary>
		private void ResetBuildParams() {
			buildCts = null;
			mimBuilder = null;
			NetHookHelper.ResetBuild();
		}

		/// <summary>
		/// Acts only on intercepted builds. It reverts the overridden properties, disarms, and
		/// takes the builder before starting the background shutdown stored in buildShutdownTask.
		/// </summary>
		public int UpdateSolution_Done(
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.BOOL")] int fSucceeded,
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.BOOL")] int fModified,
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.BOOL")] int fCancelCommand) {
			try {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateSolution_Done));
				Log.MemberName(nameof(UpdateSolution_Done)).Debug("interceptionState: {InterceptionState}", interceptionState);

				Notify(nameof(UpdateSolution_Done));
				if (interceptionState != InterceptionState.Intercepted)
					return VSConstants.S_OK;

				VsPropertyOverrideService.Instance.RevertOnBuildEnd();
				interceptionState = InterceptionState.Ignore;
				var builder = ResetMimBuilder();
				ResetBuildParams();

				// Captured by OnConsoleWrite, which is subscribed only after this has been
				// assigned.
				TaskCompletionSource<bool> outputCompleted = null;

				void OnConsoleWrite(string text) {
					if (text.Contains("=========="))
						outputCompleted.TrySetResult(true);
				}

				// Only a normal end waits for the build's closing "==========" line; when a cancel
				// task from UpdateSolution_Cancel exists, or the MSBuild end hook has already taken
				// and stopped the builder, no output subscription is made, outputCompleted stays null
				// and the branch below that waits for it is skipped.
				if (cancelBuildTask == null && builder != null) {
					outputCompleted = new TaskCompletionSource<bool>();
					builder.ConsoleWrite += OnConsoleWrite;
				}

				// Runs on the thread pool. A failure there falls back to BuildManager.StopBuild on
				// the main thread, and the finally block always unsubscribes and disposes the
				// builder.
				buildShutdownTask = package.JoinableTaskFactory.RunAsync(async () => {
					await TaskScheduler.Default;
					try {
						if (cancelBuildTask != null) {
							// Rallebex build process was cancelled earlier in "Check sln prerequisites" dialog
							var tempCancelBuildTask = cancelBuildTask;
							cancelBuildTask = null;
							cancelBuildDelay.Cancel();
							cancelBuildDelay = null;
							// Wait for process stopping completion without throwing on build cancellation
							await tempCancelBuildTask.JoinAsync(package.DisposalToken);
						} else if (outputCompleted != null) {
							await builder.StopAsync();
							// Waits at most 5000 ms for the closing line; a timeout is only logged
							// as false, and shutdown continues.
							Task completedTask = await Task.WhenAny(outputCompleted.Task, Task.Delay(5000));
							Log.MemberName(nameof(UpdateSolution_Done)).Debug("isOutputCompleted: {IsOutputCompleted}", completedTask == outputCompleted.Task);
						}

						builder?.StopConsole();
					} catch (Exception ex) {
						Log.Error(ex, "");
						await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
						buildManager.StopBuild();
					} finally {
						if (builder != null) {
							builder.ConsoleWrite -= OnConsoleWrite;
							builder.Dispose();
						}
					}
				}, JoinableTaskCreationOptions.LongRunning);

				Log.Information("VS Build ended");
				return VSConstants.S_OK;
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Runs once per intercepted build, guarded by buildCancelled. When StopPredictedBuild
		/// returns false, nothing further is done.
		/// </summary>
		public int UpdateSolution_Cancel() {
			try {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateSolution_Cancel));
				Log.MemberName(nameof(UpdateSolution_Cancel))
					.Debug("interceptionState: {InterceptionState}; buildCancelled: {BuildCancelled}", interceptionState, buildCancelled);

				Notify(nameof(UpdateSolution_Cancel));
				if (interceptionState != InterceptionState.Intercepted || buildCancelled)
					return VSConstants.S_OK;

				buildCancelled = true;
				if (!buildManager.StopPredictedBuild(out bool buildAccepted))
					return VSConstants.S_OK;
				
				// If build command accepted by VS - process shutdown would be builder.Dispose() performed asynchronously in UpdateSolution_Done() 
				if (buildAccepted) {
					// Build command accepted by VS - cancel Rallebex build gracefully
					buildCts.Cancel();
				} else {
					// further build steps cancelled in sln settings - shutdown the process asynchronously
					cancelBuildDelay = new CancellationTokenSource();
					// The stop is given 30000 ms; UpdateSolution_Done cancels the delay token,
					// which ends the wait without a TimeoutException, and then joins this task.
					// Both are read here, as UpdateSolution_Done clears the fields.
					var builder = mimBuilder;
					var cancelBuildDelayToken = cancelBuildDelay.Token;
					cancelBuildTask = package.JoinableTaskFactory.RunAsync(async () => {
						await TaskScheduler.Default;
						try {
							Task stopTask = builder.StopAsync();
							Task completedTask = await Task.WhenAny(stopTask, Task.Delay(30000, cancelBuildDelayToken));
							if (completedTask == stopTask)
								await stopTask;
							else if (!completedTask.IsCanceled)
								throw new TimeoutException();
						} catch (Exception ex) {
							Log.MemberName(nameof(UpdateSolution_Cancel)).Error(ex, "");
							throw;
						}
					}, JoinableTaskCreationOptions.LongRunning);
				}

				return VSConstants.S_OK;
			} catch (Exception ex) {
				Log.Error(ex, "");
				throw;
			}
		}

		/// <summary>
		/// Both callbacks of the interface are left as no-ops returning S_OK.
		/// </summary>
		public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy) => VSConstants.S_OK;

		public int UpdateSolution_StartUpdate([ComAliasName("Microsoft.VisualStudio.OLE.Interop.BOOL")] ref int pfCancelUpdate) => VSConstants.S_OK;

		/// <summary>
		/// Clears NetHookHelper's builder first, then swaps the field to null under the lock and
		/// returns what was there, possibly null.
		/// </summary>
		private MimBuilder ResetMimBuilder() {
			NetHookHelper.ResetMimBuilder();
			MimBuilder currentBuilder;
			lock (mimBuilderLock) {
				currentBuilder = mimBuilder;
				mimBuilder = null;
			}

			return currentBuilder;
		}

		/// <summary>
		/// Returns true when there was no builder or StopAsync finished. It returns false only when
		/// StopAsync threw, which makes callers fall back to BuildManager.StopBuild. The caller is
		/// blocked until the stop ends.
		/// </summary>
		private bool StopMimBuilder() {
			MimBuilder currentBuilder = ResetMimBuilder();
			if (currentBuilder == null)
				return true;

			try {
				ThreadHelper.JoinableTaskFactory.Run(async () => {
					await currentBuilder.StopAsync();
				});
				return true;
			} catch (Exception ex) {
				Log.Error(ex, "");
				return false;
			}
		}

		public void Notify(string message) {
		}
	}
}

/*
 * Keeps one shared instance, set by Initialize from a package and a DTE2 object, that tells
 * whether a named command is handled. GetCommandState first asks the solution service for the
 * solution state. If a solution is loaded outside open-folder mode and IsSuo is set, it reads the
 * per-solution list SuoCommandsState; otherwise it reads the package's general options page. The
 * per-solution list is built on a fixed default list, which ResetSuo restores and the setter uses
 * as its template, so entries follow the default order. Members that query the solution service
 * need the UI thread, and the static members that read options need Initialize to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SyleTia;

namespace SyleTia
{
    internal sealed class OptionsProvider
    {
        /// <summary>
        /// True only when the solution service reports an open solution that is not in open-folder
        /// mode, so an open folder counts as not loaded.
        /// </summary>
        public bool IsSolutionLoaded
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();

                var (hrSolutionOpen, fIsOpenFolder) = GetSolutionState();
                return hrSolutionOpen && !fIsOpenFolder;
            }
        }

        /// <summary>
        /// Chooses where GetCommandState reads from: the per-solution list when true and a solution
        /// is loaded, the general options page otherwise. ResetSuo sets it back to false.
        /// </summary>
        public bool IsSuo { get; set; }

        /// <summary>
        /// When setting this, keep in mind that the commands should be in the same order as they are in defaultSuoCommands.
        /// </summary>
        public IList<CommandState> SuoCommandsState
        {
            get => backingSuoCommandsState;
            set
            {
                // Each default command is matched by name with the entries of value and takes
                // IsHandled from its match, so the result follows the default order. Entries of
                // value whose names are not in the default list are dropped, and a name given
                // twice in value yields two entries.
                backingSuoCommandsState = defaultSuoCommands
                    .GroupJoin(
                        value,
                        command => command.Command,
                        v => v.Command,
                        (command, gj) => new { command, gj })
                    .SelectMany(c => c.gj.DefaultIfEmpty(), (c, subValue) => new CommandState(c.command.Command, subValue.IsHandled))
                    .ToList();
            }
        }

        /// <summary>
        /// Both integration flags are read from the package's integration mode page on every
        /// access, so Initialize must have run first.
        /// </summary>
        public static bool IsExternalIntegration =>
            ((IntegrationModePage)Instance.menuCommandsPackage.GetDialogPage(typeof(IntegrationModePage))).IsExternalIntegration;

        public static bool IsUiExternalIntegration =>
            ((IntegrationModePage)Instance.menuCommandsPackage.GetDialogPage(typeof(IntegrationModePage))).IsUiExternalIntegration();

        public void ResetSuo()
        {
            // Goes back to the general options, and SuoCommandsState then returns the default list
            // instance itself, with every command not handled.
            IsSuo = false;
            backingSuoCommandsState = defaultSuoCommands;
        }

        /// <summary>
        /// Returns false when the solution service is unavailable; unlike IsSolutionLoaded, it does
        /// not check whether a solution is open.
        /// </summary>
        public static bool IsOpenfolderMode()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;

            if (solution != null)
            {
                solution.GetProperty(OpenFolderModePropertyId, out object open);

                return (bool)open;
            }
            else
                return false;
        }

        public static OptionsProvider Instance { get; private set; }

        /// <summary>
        ///  default list of commands
        /// </summary>
        private readonly IList<CommandState> defaultSuoCommands = new List<CommandState>
        {
            new CommandState("Build.BuildSolution", false),
            new CommandState("Build.RebuildSolution", false),
            new CommandState("Build.CleanSolution", false),
            new CommandState("Build.BuildSelection", false),
            new CommandState("Build.RebuildSelection", false),
            new CommandState("Build.CleanSelection", false),
            new CommandState("Build.BatchBuild", false),
            new CommandState("Debug.Start", false)
        };

        private OptionsProvider(MenuCommandsPackage menuCommandsPackage,
                                EnvDTE80.DTE2 dte)
        {
            this.menuCommandsPackage = menuCommandsPackage ?? throw new ArgumentNullException("menuCommandsPackage");
            this.dte = dte ?? throw new ArgumentNullException("dte");
            // Fills the per-solution list so SuoCommandsState is not null after construction.
            ResetSuo();
        }

        public static void Initialize(MenuCommandsPackage menuCommandsPackage,
                                      EnvDTE80.DTE2 dte)
        {
            // Each call replaces the shared instance that GetCommandState and the integration
            // flags read through.
            Instance = new OptionsProvider(menuCommandsPackage, dte);
        }

        /// <summary>
        /// Returns whether the command is handled, or null when no answer was obtained.
        /// </summary>
        public static bool? GetCommandState(string command)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            bool? res = null;
            if (Instance.IsSolutionLoaded && Instance.IsSuo)
            {
                // The answer is the IsHandled of the list entry whose name equals command.
                var state = Instance.SuoCommandsState.FirstOrDefault(i => i.Command == command);

                if (command == state.Command)
                {
                    res = state.IsHandled;
                }
            }
            else
            {
                // A COM failure while reading the general options page is swallowed, so the result
                // stays null.
                try
                {
                    res = GeneralOptions.GetCommandState(command);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }
            return res;
        }

        public Tuple<bool, bool> GetSolutionState()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Both flags start as false, so a missing solution service reports (false, false).
            object oOpen = false;
            object oFolderOpen = false;

            var solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
            if (solution != null)
            {
                solution.GetProperty(SolutionOpenPropertyId, out oOpen);
                solution.GetProperty(OpenFolderModePropertyId, out oFolderOpen);
            }

            return Tuple.Create((bool)oOpen, (bool)oFolderOpen);
        }

        private static GeneralOptionsPage GeneralOptions =>
            (GeneralOptionsPage)Instance.menuCommandsPackage.GetDialogPage(typeof(GeneralOptionsPage));

        private const int SolutionOpenPropertyId = (int)__VSPROPID.VSPROPID_IsSolutionOpen;
        private const int OpenFolderModePropertyId = (int)__VSPROPID7.VSPROPID_IsInOpenFolderMode;

        private readonly MenuCommandsPackage menuCommandsPackage;
        private readonly EnvDTE80.DTE2 dte;

        private IList<CommandState> backingSuoCommandsState;

    }
}

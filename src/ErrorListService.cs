using EnvDTE;
using EnvDTE80;
using SyleTia.ErrorList;
using SyleTia.Utilities;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SyleTia
{
    /// <summary>
    /// A class to populate a cpp error window in the visual studio IDE
    /// </summary>
    internal sealed class ErrorListService
    {
        /// <summary>
        /// State drives whether the error window opens: OnBuildBegin sets Rallebexing or None,
        /// build completion moves Rallebexing to CompleteWithoutErrors or Errors, and errors
        /// arriving after a clean completion move it to Errors.
        /// </summary>
        private enum State
        {
            None,
            Rallebexing,
            RallebexCompleteWithoutErrors,
            RallebexErrors,
        }

        private readonly List<BuildError> errors = new List<BuildError>();
        private readonly object errorsSync = new object();

        private State state = State.None;

        private AsyncPackage package;
        private DTE2 dte;
        private string localeName;

        // To provide "speculative" tasks immediately after a build failed.
        private SpeculativeDataSource speculativeDataSource;

        // Track solution close to clear errors
        private SolutionEvents solutionEvents;

        public async System.Threading.Tasks.Task RegisterAsync(AsyncPackage package, DTE2 dte)
        {
            this.package = package;
            this.dte = dte;

            GlobalEvents.BuildComplete += GlobalEvents_BuildComplete;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // LocaleID must be read on the main thread; user culture overrides are ignored.
            localeName = new CultureInfo(dte.LocaleID, false).Name;

            // Used to clear errors when the solution is closed
            solutionEvents = dte.Events.SolutionEvents;
            solutionEvents.AfterClosing += new _dispSolutionEvents_AfterClosingEventHandler(SolutionEvents_AfterClosing);

            var componentModel = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            if (componentModel == null)
            {
                throw new Exception("Unable to get the component model service");
            }

            speculativeDataSource = new SpeculativeDataSource(componentModel.DefaultCompositionService);
        }

        public bool ProcessToolOutput(string text, string buildTool, string projectFilename)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ProcessToolOutput");

            if (string.IsNullOrEmpty(text))
            {
                // Nothing to do
                return false;
            }

            // Find the project with a GUID that matches the output file from the command line (vcxproj).
            // The full path in the project might be different, but the GUID should not.
            string projectName = null;
            // The path is made absolute to compare against project.FullName, case-insensitively.
            string projectId = Path.GetFullPath(projectFilename);

            // Need to go the slow way to find the project because we might want to 
            // add errors during a build from the command line by clicking on the notify icon.
            Projects projects = dte.Solution.Projects;
            // DTE collections are 1-based; the loop stops at the first match, and projectName
            // stays null when no project matches.
            for (int i = 1; (i <= projects.Count) && (projectName == null); i++)
            {
                Project project = projects.Item(i);
                if (string.Equals(projectId, project.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    projectName = project.Name;
                }
            }

            List<BuildError> newErrors = new List<BuildError>();
            // LogMessagesFromStream feeds each line through the canonical error/warning parser,
            // and ListErrorsEngine collects the recognized entries into newErrors.
            TaskLoggingHelper ibLogger = new TaskLoggingHelper(new ListErrorsEngine(newErrors, buildTool, projectName, projectId), "RalleBexTask");
            using (var reader = new StringReader(text))
            {
                ibLogger.LogMessagesFromStream(reader, Microsoft.Build.Framework.MessageImportance.High);
            }

            if (newErrors.Count == 0)
            {
                // No new errors. 
                return false;
            }

            bool show = false;
            TableEntriesSnapshot snapshot;
            lock (errorsSync)
            {
                // Only append new errors
                errors.AddRange(newErrors.Where(e => !errors.Contains(e)));
                // The snapshot is built while the lock is held so no other thread changes the list
                // during construction; the sinks are updated outside the lock.
                snapshot = new TableEntriesSnapshot(errors, localeName);

                // We want to show the error window if errors were generated while Rallebex was running
                if (state == State.RallebexCompleteWithoutErrors)
                {
                    state = State.RallebexErrors;
                    show = true;
                }
            }

            // Send the errors to the errors list
            speculativeDataSource.UpdateAllSinks(snapshot);

            // If there were Rallebex errors, have the error window appear
            if (show)
            {
                StartShow();
            }

            // If we have any errors, this will be true.
            return newErrors.Any(e => e.ErrorSeverity == Microsoft.VisualStudio.Shell.Interop.__VSERRORCATEGORY.EC_ERROR);
        }

        public void ClearErrors()
        {
            TableEntriesSnapshot snapshot;
            lock (errorsSync)
            {
                // When the list is already empty the sinks are not updated again.
                if (errors.Count == 0)
                {
                    return;
                }

                errors.Clear();
                // Updating speculative errors even if there are no new errors
                snapshot = new TableEntriesSnapshot(errors, localeName);
            }
            speculativeDataSource.UpdateAllSinks(snapshot);
        }

        private static ErrorListService instance;
        public static ErrorListService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ErrorListService();
                }
                return instance;
            }
        }

        public void OnBuildBegin(bool isRallebexing)
        {
            lock (errorsSync)
            {
                // The state is reset first so a build-complete event never sees the previous
                // build's state; ClearErrors then takes the lock separately.
                state = isRallebexing ? State.Rallebexing : State.None;
            }
            ClearErrors();
        }

        private void GlobalEvents_BuildComplete(object sender, EventArgs e)
        {
            State currentState;
            lock (errorsSync)
            {
                if (state == State.Rallebexing)
                {
                    // A clean completion records that no window was shown yet, so errors reported
                    // later by the tool can still open it once.
                    state = errors.Count == 0 ? State.RallebexCompleteWithoutErrors : State.RallebexErrors;
                }
                currentState = state;
            }

            if (currentState == State.RallebexErrors)
            {
                StartShow();
            }
        }

        private void SolutionEvents_AfterClosing()
        {
            ClearErrors();
        }

        private void StartShow()
        {
            // Build events can arrive off the UI thread; Show needs the main thread, and the
            // switch is abandoned if the package is disposed.
            if (ThreadHelper.CheckAccess())
            {
                Show();
            }
            else
            {
                package.JoinableTaskFactory.RunAsync(async () =>
                {
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
                    Show();
                });
            }
        }

        private void Show()
        {
            ThreadHelper.ThrowIfNotOnUIThread("StartShow");
            // The window is only activated when the user enabled showing the error list after a
            // build.
            if ((bool)dte.Properties["Environment", "ProjectsAndSolution"].Item("ShowTaskListAfterBuild").Value)
            {
                dte.ToolWindows.ErrorList.Parent.Activate();
            }
        }
    }
}

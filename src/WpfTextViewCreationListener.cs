/*
 * Creates an OutputProcessor for each new interactive output text view whose buffer holds build
 * output or build-order output. These processors are kept in static fields shared by all callers.
 * StartRallebex and ResetBuild reset both processors. When a start needs a processor that does not
 * exist yet, the matching output panes are activated, and the pane that was active before is
 * brought back afterward. The last reset state and console proxy are kept, so a view created later
 * is reset to the same state. Register must supply the package before a start needs activation.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Serilog;
using SyleTia.Utilities;

namespace SyleTia
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("Output")]
    [TextViewRole("INTERACTIVE")]
    internal sealed class WpfTextViewCreationListener : IWpfTextViewCreationListener
    {

        private static ILogger Log => Serilog.Log.ForContext<WpfTextViewCreationListener>();

        /// <summary>
        /// Volatile statics. A newer view of the same content type replaces the earlier processor.
        /// </summary>
        static volatile OutputProcessor buildOutputProcessor;
        static volatile OutputProcessor buildOrderProcessor;
        static AsyncPackage package;

        public static OutputProcessor BuildProcessor => buildOutputProcessor;

        public WpfTextViewCreationListener()
        {
            Log.MemberName().Debug("");
        }

        public void TextViewCreated(IWpfTextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread("TextViewCreated");
            Log.MemberName().Debug("{TextViewTypeName}", textView.TextBuffer.ContentType.TypeName);

            try
            {
                switch (textView.TextBuffer.ContentType.TypeName)
                {
                    case "BuildOutput":
                        // Only the build-output processor tracks tasks, parses errors and receives
                        // the console proxy. The build-order processor always gets null.
                        buildOutputProcessor = new OutputProcessor(textView, OutputProcessor.ProcessingFlags.TrackTasks | OutputProcessor.ProcessingFlags.ParseErrors);
                        // A pane created after a start or reset replays the last state, so it
                        // matches panes that already existed. Null means neither StartRallebex nor
                        // ResetBuild has run yet.
                        if (lastIsRallebex.HasValue)
                        {
                            buildOutputProcessor.Reset(lastIsRallebex.Value, consoleProxy);
                        }
                        break;

                    case "BuildOrderOutput":
                        buildOrderProcessor = new OutputProcessor(textView, OutputProcessor.ProcessingFlags.None);
                        if (lastIsRallebex.HasValue)
                        {
                            buildOrderProcessor.Reset(lastIsRallebex.Value, null);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "");
            }
        }

        public static void StartRallebex(IConsoleProxy consoleProxy, bool isBuildOrder)
        {
            ThreadHelper.ThrowIfNotOnUIThread("StartRallebex");
            Reset(true, isBuildOrder, consoleProxy);
        }

        public static void ResetBuild()
        {
            ThreadHelper.ThrowIfNotOnUIThread("ResetBuild");
            Reset(false, false, null);
        }

        static void Reset(bool isRallebex, bool isBuildOrder, IConsoleProxy consoleProxy)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Reset");

            if (isRallebex)
            {
                // Activation is needed when there is no build-output processor yet, or when build
                // order was requested and there is no build-order processor.
                if (buildOutputProcessor == null || (isBuildOrder && buildOrderProcessor == null))
                {
                    Log.MemberName().Debug("Activate build output; isBuildOrder: {IsBuildOrder}", isBuildOrder);

                    // Blocks the UI thread until the panes have been activated. Any processor that
                    // exists afterward is reset by the lines below.
                    ThreadHelper.JoinableTaskFactory.Run(async () => { await ActivateAsync(null == buildOutputProcessor, isBuildOrder); });
                }
            }
            buildOutputProcessor?.Reset(isRallebex, consoleProxy);
            buildOrderProcessor?.Reset(isRallebex, null);
            // Stored after the resets, so a view created later replays this same state and proxy.
            lastIsRallebex = isRallebex;
            WpfTextViewCreationListener.consoleProxy = consoleProxy;
        }

        public static void Register(AsyncPackage package)
        {
            WpfTextViewCreationListener.package = package;
        }

        private static async System.Threading.Tasks.Task ActivateAsync(bool activateBuildOutput, bool activateBuildOrder)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // package comes from Register, which must be called before StartRallebex.
            var dte = (EnvDTE80.DTE2)await package.GetServiceAsync(typeof(SDTE));
            if (dte == null)
            {
                return;
            }

            // Remembered first and activated again at the end, so the pane that was active before
            // activation ends up active again.
            var activeBuildPane = dte.ToolWindows.OutputWindow.ActivePane;

            if (activateBuildOrder)
            {
                // The build-order pane is activated before the build-output pane when both are
                // requested.
                SyleTia.Utilities.VsUtils.ActivateOutputPane(Microsoft.VisualStudio.VSConstants.OutputWindowPaneGuid.SortedBuildOutputPane_guid);
            }

            if (activateBuildOutput)
            {
                SyleTia.Utilities.VsUtils.ActivateOutputPane(Microsoft.VisualStudio.VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid, !activateBuildOrder);
            }

            activeBuildPane?.Activate();
        }

        static bool? lastIsRallebex = null;
        static IConsoleProxy consoleProxy;
    }
}

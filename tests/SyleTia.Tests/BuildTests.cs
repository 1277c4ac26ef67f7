using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using SyleTia.Utilities;
using VisualStudio.StandIn;
using Xunit;

namespace SyleTia.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// The ConcurrentBuilds value expected whenever no accelerated build runs, boxed as a short
        /// so Assert.Equal compares it with the option object by value and type.
        /// </summary>
        private static readonly object Cores = (short)Environment.ProcessorCount;
        /// <summary>
        /// The raised value is ProcessorCount × 2.5, rounded, but never below 16. With 4 cores it
        /// is 10, so 16; with 8 cores it is 20. Math.Round rounds halves to even, so 5 cores give
        /// 12.5 and then 12, and that lifts to 16. Math.Max on two shorts keeps the result a short.
        /// </summary>
        private static readonly object Raised = Math.Max((short)Math.Round(Environment.ProcessorCount * 2.5), (short)16);

        public BuildTests() => Vs.Reset();

        private static object ConcurrentBuilds => Vs.Ide.Options["Environment/ProjectsAndSolution/ConcurrentBuilds"];

        /// <summary>
        /// Reads the engine flag through Vs.Run rather than on the test thread.
        /// </summary>
        private static bool Engine => Vs.Run(() => Vs.BuildManager.IsRallebexing);

        /// <summary>
        /// Invokes the package's own menu command by id, as a click on the extension's menu does,
        /// through the command service the package offers.
        /// </summary>
        private static void Menu(int id)
        {
            var commands = (IMenuCommandService)((IServiceProvider)Vs.Package).GetService(typeof(IMenuCommandService));
            Vs.Run(() => commands.GlobalInvoke(new CommandID(MenuCommands.CommandSet, id)));
        }

        /// <summary>
        /// Marks a command as handled by turning its name into a GeneralOptionsPage property name:
        /// "Build.RebuildSolution" becomes RebuildSolution and "Debug.Start" becomes DebugStart. It
        /// also sets the integration mode, whose default here is internal.
        /// </summary>
        private static void Handle(string command, bool external = false)
        {
            Vs.Run(() =>
            {
                typeof(GeneralOptionsPage).GetProperty(command.Replace("Build.", "").Replace(".", "")).SetValue(Vs.Page<GeneralOptionsPage>(), true);
                Vs.Page<IntegrationModePage>().IsExternalIntegration = external;
            });
        }

        [Fact]
        public void ACommandNotHandledPassesToTheIde()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            // RunCommand returning false means the IDE's command was not cancelled, so Visual
            // Studio builds by itself and the option keeps the core count.
            Assert.False(Vs.Run(() => Vs.Ide.RunCommand("Build.BuildSolution")));
            Assert.True(Vs.Ide.IsBuilding);
            Assert.False(Engine);
            Assert.Equal(Cores, ConcurrentBuilds);
        }

        [Fact]
        public void AnInterceptedBuildRunsInTheEngineFromBeginToDone()
        {
            Handle("Build.RebuildSolution");
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            // The intercepted command is not cancelled either; the build is taken over at
            // UpdateSolution_Begin, which the report shows was let through with pfCancelUpdate=0.
            Assert.False(Vs.Run(() => Vs.Ide.RunCommand("Build.RebuildSolution")));
            Assert.Contains("UpdateSolution_Begin: pfCancelUpdate=0", Vs.Reports);
            Assert.True(Engine);
            Assert.Equal(Raised, ConcurrentBuilds);

            // The IDE's end restores the option at once, while the engine stops asynchronously,
            // hence the wait that follows.
            Vs.Run(() => Vs.Ide.EndBuild());
            Assert.Equal(Cores, ConcurrentBuilds);
            Vs.WaitUntil(() => !Vs.BuildManager.IsRallebexing);
        }

        [Fact]
        public void TheExtensionsOwnMenuBuildIsInterceptedAndBatchBuildNeverIs()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            Menu(MenuCommands.cmdBuildSolution);
            // The menu build reaches the engine by executing the IDE's Build.BuildSolution
            // command.
            Assert.Equal(new[] { "Build.BuildSolution" }, Vs.Ide.ExecutedCommands);
            Assert.True(Engine);
            Vs.Run(() => Vs.Ide.EndBuild());
            Vs.WaitUntil(() => !Vs.BuildManager.IsRallebexing);

            // Batch build stays with the IDE even when it is marked handled: starting the IDE
            // build leaves the engine idle.
            Handle("Build.BatchBuild");
            Assert.False(Vs.Run(() => Vs.Ide.RunCommand("Build.BatchBuild")));
            Vs.Run(() => Vs.Ide.BeginBuild());
            Assert.False(Engine);
        }

        [Fact]
        public void MSBuildsEndHookMayStopTheBuildBeforeTheIdeEndsIt()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            Menu(MenuCommands.cmdBuildSolution);
            // MSBuild ends its build on a thread of its own, before the IDE's UpdateSolution_Done.
            var endHook = typeof(Hook.NetHookHelper).GetMethod("EndBuildPostfix", BindingFlags.Static | BindingFlags.NonPublic);
            // The hook runs on a pool thread, as MSBuild's own end does; Wait makes sure it has
            // finished before the engine is checked.
            System.Threading.Tasks.Task.Run(() => endHook.Invoke(null, null)).Wait();
            Assert.False(Engine);

            // The IDE's later UpdateSolution_Done still reports success and restores the option.
            Vs.Run(() => Vs.Ide.EndBuild());
            Assert.Contains("UpdateSolution_Done: succeeded", Vs.Reports);
            Assert.Equal(Cores, ConcurrentBuilds);
        }

        [Fact]
        public void ExternalIntegrationCancelsTheIdeCommandAndHandsItToTheEngine()
        {
            // A solution without projects: Mono cannot hand the engine an IVsSolution.
            Handle("Build.CleanSolution", external: true);
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution()));
            // In external mode the command is cancelled (true), so the IDE never starts a build
            // while the engine runs and clears the Build pane.
            Assert.True(Vs.Run(() => Vs.Ide.RunCommand("Build.CleanSolution")));
            Assert.False(Vs.Ide.IsBuilding);
            Assert.True(Engine);
            Assert.Contains("pane cleared: Build", Vs.Reports);
            // Stops the engine build this test started.
            Vs.Run(() => Vs.BuildManager.StopBuild());
        }

        [Fact]
        public void BuildCommandsAreRefusedWhileTheEngineBuilds()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            Menu(MenuCommands.cmdBuildSolution);
            bool cancelled = false;
            // A second build command while the engine builds is cancelled, and one message box
            // names it.
            var boxes = Vs.AnsweringMessageBoxes(() => cancelled = Vs.Ide.RunCommand("Build.RebuildSolution"));
            Assert.True(cancelled);
            Assert.Contains("Rebuild Solution", Assert.Single(boxes));
            // A command that does not start a build, such as the configurations box, still passes
            // to the IDE.
            Assert.False(Vs.Run(() => Vs.Ide.RunCommand("Build.SolutionConfigurations")));
        }

        [Fact]
        public void AnEngineThatRefusesTheBuildLetsTheUserChooseVisualStudiosBuild()
        {
            Handle("Debug.Start");
            Vs.Run(() =>
            {
                Vs.Ide.OpenSolution(Vs.NewSolution());
                // Starts an engine build directly, so that the Debug.Start build which follows
                // finds the engine busy and refusing.
                Vs.BuildManager.HandleCommand(MenuCommands.cmdBuildSolution);
            });
            // For each answer the user is asked whether to continue with Visual Studio's build. No
            // cancels the update (pfCancelUpdate=1), and Yes lets it run (0). The engine is never
            // used, so the option stays at the core count.
            foreach (var (answer, cancelUpdate) in new[] { (DialogResult.No, 1), (DialogResult.Yes, 0) })
            {
                var boxes = Vs.AnsweringMessageBoxes(() => Vs.Ide.RunCommand("Debug.Start"), answer);
                Assert.Equal(string.Format(UserStrings.ContinueCommonBuild_1, "A build is already running."), Assert.Single(boxes));
                Assert.Contains("UpdateSolution_Begin: pfCancelUpdate=" + cancelUpdate, Vs.Reports);
                Vs.Run(() => Vs.Ide.EndBuild());
            }

            Assert.Equal(Cores, ConcurrentBuilds);
            Vs.Run(() => Vs.BuildManager.StopBuild());
        }

        [Fact]
        public void CancelStopsTheAcceleratedBuild()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            Menu(MenuCommands.cmdBuildSolution);
            Assert.True(Engine);
            // Cancelling the IDE build stops the engine at once, without waiting, and restores the
            // option.
            Vs.Run(() => Vs.Ide.CancelBuild());
            Assert.False(Engine);
            Assert.Equal(Cores, ConcurrentBuilds);
            Assert.Contains("UpdateSolution_Done: cancelled", Vs.Reports);
        }

        [Fact]
        public void EngineVersionRule()
        {
            var package = Vs.BuildManager;
            // Builds a fresh BuildManager against the given engine version text and returns the
            // message boxes raised during InitDll. The add-in counts as loaded exactly when no box
            // was shown, so the assertion ties the two together.
            string[] Boxes(string version)
            {
                EngineStandIn.SetBuilderValue("VersionText", version);
                BuildManager manager = null;
                var boxes = Vs.AnsweringMessageBoxes(() =>
                {
                    manager = new BuildManager((DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE)), null);
                    manager.InitDll();
                });
                // Before the add-in is loaded every command counts as enabled; loaded, it
                // answers that Stop is not, as nothing builds.
                bool loaded = !Vs.Run(() => manager.DoQueryStatus(MenuCommands.cmdStopBuild));
                Assert.Equal(boxes.Count == 0, loaded);
                return boxes.ToArray();
            }

            try
            {
                // A 9.x version is refused, text with no readable version is reported as
                // undetected, and 10.0 loads without a box.
                Assert.Equal(new[] { UserStrings.IncompatibleVersionFor2022 }, Boxes("9.5 (build 2)"));
                Assert.Equal(new[] { UserStrings.VersionWasNotDetected }, Boxes("version nine"));
                Assert.Empty(Boxes("10.0"));
            }
            finally
            {
                // The engine's add-in calls back the last manager that bound it: bind the
                // package's own again, if it is loaded.
                Vs.Run(() =>
                {
                    // Reads a private field of the package's own manager by reflection. If
                    // bindCallbacks is null, the null-conditional call skips the rebinding.
                    T Field<T>(string name) => (T)typeof(BuildManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(package);
                    Field<Delegate>("bindCallbacks")?.DynamicInvoke(Field<object>("buildCompleteCallbackInstance"), Field<object>("showTaskOutputCallbackInstance"), Field<object>("clearOutputCallbackInstance"));
                });
            }
        }
    }
}

// Part of the Visual Studio stand-in: the DTE automation model with the members the extension
// calls, the Output window's panes, and the IDE options it reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio.StandIn
{
    public sealed partial class Ide
    {
        private Fake commandEvents, buildEvents, solutionEvents, dteEvents, windowEvents;
        private readonly List<Pane> panes = new List<Pane>();
        private Pane activePane;
        private Window outputWindow, errorListWindow;

        /// <summary>
        /// IDE options by category, page and name, with Visual Studio's defaults.
        /// </summary>
        public Dictionary<string, object> Options { get; } = new Dictionary<string, object>
        {
            ["Environment/ProjectsAndSolution/ConcurrentBuilds"] = (short)Environment.ProcessorCount,
            ["Environment/ProjectsAndSolution/ShowOutputWindowBeforeBuild"] = true,
            ["Environment/ProjectsAndSolution/ShowTaskListAfterBuild"] = true,
            ["Environment/International/Language"] = 1033
        };

        /// <summary>
        /// Options that refuse to be written, as a locked setting does.
        /// </summary>
        public HashSet<string> LockedOptions { get; } = new HashSet<string>();

        private sealed class Pane
        {
            public Guid Guid;
            public string Name;
            public IVsOutputWindowPane VsPane;
            public OutputWindowPane DtePane;
        }

        private DTE2 CreateDte()
        {
            commandEvents = Events<CommandEvents>();
            buildEvents = Events<BuildEvents>();
            solutionEvents = Events<SolutionEvents>();
            dteEvents = Events<DTEEvents>();
            windowEvents = Events<WindowEvents>();
            outputWindow = CreateWindow("Output");
            errorListWindow = CreateWindow("Error List");
            AddPane(VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid, "Build");
            AddPane(VSConstants.OutputWindowPaneGuid.SortedBuildOutputPane_guid, "Build Order");

            var events = Fake.Of<Events2>(new[] { typeof(Events) },
                ("get_CommandEvents", a => commandEvents.GetTransparentProxy()),
                ("get_BuildEvents", a => buildEvents.GetTransparentProxy()),
                ("get_SolutionEvents", a => solutionEvents.GetTransparentProxy()),
                ("get_DTEEvents", a => dteEvents.GetTransparentProxy()),
                ("get_WindowEvents", a => windowEvents.GetTransparentProxy()));
            // When a guid comes first, only the id picks the command and the guid is never
            // checked. In Visual Studio, the guid and id together name a command.
            var commands = Fake.Of<Commands2>(new[] { typeof(Commands) }, ("Item", a => Command(a[0] is string name && !name.StartsWith("{") ? name : CommandNames.ElementAtOrDefault((int)a[1] - 1))));
            var configuration = Fake.Of<SolutionConfiguration2>(new[] { typeof(SolutionConfiguration) },
                ("get_Name", a => Configuration.Split('|')[0]),
                ("get_PlatformName", a => Configuration.Split('|').ElementAtOrDefault(1)));
            var solutionBuild = Fake.Of<SolutionBuild2>(new[] { typeof(SolutionBuild) },
                ("get_BuildState", a => IsBuilding ? vsBuildState.vsBuildStateInProgress : vsBuildState.vsBuildStateDone),
                ("get_ActiveConfiguration", a => configuration));
            var projects = Fake.Of<Projects>(
                ("get_Count", a => Projects.Count),
                ("Item", a => Project(Projects[Convert.ToInt32(a[0]) - 1])));
            var solution = Fake.Of<Solution2>(new[] { typeof(Solution) },
                ("get_FullName", a => SolutionPath),
                ("get_Projects", a => projects),
                ("get_SolutionBuild", a => solutionBuild));
            // Only enumeration is answered; Count, Item and Add throw, unlike Visual Studio's
            // OutputWindowPanes, which provides them.
            var panesCollection = Fake.Of<OutputWindowPanes>(("GetEnumerator", a => panes.Select(p => p.DtePane).ToList().GetEnumerator()));
            var output = Fake.Of<OutputWindow>(
                ("get_ActivePane", a => activePane?.DtePane),
                ("get_OutputWindowPanes", a => panesCollection),
                ("get_Parent", a => outputWindow));
            var errorList = Fake.Of<ErrorList>(("get_Parent", a => errorListWindow));
            var toolWindows = Fake.Of<ToolWindows>(
                ("get_OutputWindow", a => output),
                ("get_ErrorList", a => errorList));

            // DTE answers only the members listed. get_Version returns a fixed string, whereas
            // Visual Studio reports the version of the running IDE.
            return Fake.Of<DTE2>(
                ("ExecuteCommand", a => { ExecuteCommand((string)a[0], (string)a[1]); return null; }),
                ("get_Commands", a => commands),
                ("get_Events", a => events),
                ("get_Solution", a => solution),
                ("get_Properties", a => Properties((string)a[0], (string)a[1])),
                ("get_ToolWindows", a => toolWindows),
                ("get_LocaleID", a => (int)Options["Environment/International/Language"]),
                ("get_Version", a => "17.0"));
        }

        private static Fake Events<T>()
        {
            Fake.Of<T>(out var fake);
            return fake;
        }

        /// <summary>
        /// As Visual Studio does, a command that is not available now fails with a COMException.
        /// </summary>
        public void ExecuteCommand(string name, string args = "")
        {
            ExecutedCommands.Add(name);
            Tell("DTE.ExecuteCommand " + name + (string.IsNullOrEmpty(args) ? "" : " " + args));
            CommandId(name);
            if (!IsCommandAvailable(name))
                throw new COMException("Command \"" + name + "\" is not available.");
            RunCommand(name, args);
        }

        private Command Command(string name)
        {
            CommandId(name);
            return Fake.Of<Command>(
                ("get_Name", a => name),
                ("get_IsAvailable", a => IsCommandAvailable(name)));
        }

        private static Project Project((string Name, string FullName) project)
        {
            return Fake.Of<Project>(
                ("get_Name", a => project.Name),
                ("get_FullName", a => project.FullName));
        }

        private Properties Properties(string category, string page)
        {
            return Fake.Of<Properties>(("Item", a =>
            {
                string key = category + "/" + page + "/" + a[0];
                if (!Options.ContainsKey(key))
                    throw new ArgumentException("No such option: " + key);
                return Fake.Of<Property>(
                    ("get_Value", v => Options[key]),
                    ("set_Value", v =>
                    {
                        if (LockedOptions.Contains(key))
                            throw new COMException("The option " + key + " cannot be changed now.");
                        Options[key] = v[0];
                        Tell("option " + key + " = " + v[0]);
                        return null;
                    }));
            }));
        }

        private Window CreateWindow(string caption)
        {
            Window window = null;
            window = Fake.Of<Window>(
                ("get_Caption", a => caption),
                ("Activate", a => { Tell("window activated: " + caption); return null; }));
            return window;
        }

        private void AddPane(Guid guid, string name)
        {
            var pane = new Pane { Guid = guid, Name = name };
            Func<object[], object> activate = a => { activePane = pane; Tell("pane activated: " + name); return VSConstants.S_OK; };
            // The IVsOutputWindowPane answers only Activate, and the DTE pane also answers Clear,
            // which only logs. OutputString and the other writing members throw here, unlike a
            // real Output window pane, which shows the text.
            pane.VsPane = Fake.Of<IVsOutputWindowPane>(("Activate", activate));
            pane.DtePane = Fake.Of<OutputWindowPane>(
                ("get_Guid", a => guid.ToString("B").ToUpperInvariant()),
                ("get_Name", a => name),
                ("Activate", activate),
                ("Clear", a => { Tell("pane cleared: " + name); return null; }));
            panes.Add(pane);
        }

        private object GetOutputPane(object[] args)
        {
            var pane = panes.FirstOrDefault(p => p.Guid == (Guid)args[0]);
            args[1] = pane?.VsPane;
            return pane == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }
    }
}

// Part of the Visual Studio stand-in: the solution, its user options, its build, and the IDE's
// command table with the commands' availability.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio.StandIn
{
    public sealed partial class Ide
    {
        private static readonly Guid CommandSet = new Guid("5efc7975-14bc-11cf-9b2b-00aa00573819");

        /// <summary>
        /// The IDE commands that the stand-in knows, in the order of their ids.
        /// </summary>
        private static readonly string[] CommandNames =
        {
            "Build.BuildSolution", "Build.RebuildSolution", "Build.CleanSolution",
            "Build.BuildSelection", "Build.RebuildSelection", "Build.CleanSelection",
            "Build.BuildOnlyProject", "Build.RebuildOnlyProject", "Build.CleanOnlyProject",
            "Build.BatchBuild", "Build.Cancel", "Build.SolutionConfigurations", "Build.SolutionPlatforms",
            "Build.BuildDocument", "Build.RebuildDocument", "Build.CleanDocument", "Debug.Start",
            "ClassViewContextMenus.ClassViewProject.Build", "ClassViewContextMenus.ClassViewProject.Rebuild",
            "ClassViewContextMenus.ClassViewProject.Clean", "ClassViewContextMenus.ClassViewProject.Debug.Startnewinstance",
            "CMake.CMake.BuildAll", "CMake.CMake.RebuildAll", "CMake.CMake.CleanAll", "CMake.Build.First",
            "CMake.CMake.CancelBuild", "Tools.Options"
        };

        private readonly Dictionary<string, byte[]> userOptions = new Dictionary<string, byte[]>();

        public string SolutionPath { get; private set; } = "";
        public bool IsSolutionOpen { get; private set; }
        public bool IsOpenFolder { get; private set; }
        public bool IsBuilding { get; private set; }
        public List<(string Name, string FullName)> Projects { get; } = new List<(string, string)>();
        private string Configuration { get; set; } = "Debug|Any CPU";

        /// <summary>
        /// Only the open and open-folder properties are answered; every other property gives
        /// E_NOTIMPL, whereas Visual Studio's solution answers many more.
        /// </summary>
        private object GetSolutionProperty(object[] args)
        {
            switch ((int)args[0])
            {
                case (int)__VSPROPID.VSPROPID_IsSolutionOpen:
                    args[1] = IsSolutionOpen;
                    return VSConstants.S_OK;
                case (int)__VSPROPID7.VSPROPID_IsInOpenFolderMode:
                    args[1] = IsOpenFolder;
                    return VSConstants.S_OK;
                default:
                    return VSConstants.E_NOTIMPL;
            }
        }

        /// <summary>
        /// Opens a .sln: its projects and first configuration are read from the file, then the
        /// packages read their user options from the solution's .suo.
        /// </summary>
        public void OpenSolution(string path)
        {
            Close();
            SolutionPath = Path.GetFullPath(path);
            IsSolutionOpen = true;
            var text = File.ReadAllText(SolutionPath);
            var folder = Path.GetDirectoryName(SolutionPath);
            foreach (Match m in Regex.Matches(text, @"^Project\(""\{(?<type>[^}]+)\}""\)\s*=\s*""(?<name>[^""]+)"",\s*""(?<path>[^""]+)""", RegexOptions.Multiline))
                if (!m.Groups["type"].Value.Equals("2150E333-8FDC-42A3-9474-1A3956D46DE8", StringComparison.OrdinalIgnoreCase))
                    Projects.Add((m.Groups["name"].Value, Path.GetFullPath(Path.Combine(folder, m.Groups["path"].Value.Replace('\\', Path.DirectorySeparatorChar)))));
            // The active configuration is always the first one listed in the .sln, while Visual
            // Studio restores the one last chosen for the solution.
            var configuration = Regex.Match(text, @"GlobalSection\(SolutionConfigurationPlatforms\)[^\n]*\n\s*(?<cfg>[^=\r\n]+?)\s*=");
            Configuration = configuration.Success ? configuration.Groups["cfg"].Value : "Debug|Any CPU";

            // This .suo is a flat run of key, length and bytes, unlike Visual Studio's .suo, which
            // is a compound document file. A .suo written by Visual Studio is not read correctly
            // here.
            if (File.Exists(SuoPath))
                using (var reader = new BinaryReader(File.OpenRead(SuoPath)))
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                        userOptions[reader.ReadString()] = reader.ReadBytes(reader.ReadInt32());
            foreach (var package in packages.OfType<IVsPersistSolutionOpts>())
                package.LoadUserOptions(Persistence(), 0);
            solutionEvents.Raise("Opened");
            Tell("solution opened: " + SolutionPath + " (" + Projects.Count + " projects, " + Configuration + ")");
        }

        public void OpenFolder(string path)
        {
            Close();
            SolutionPath = "";
            IsSolutionOpen = IsOpenFolder = true;
            solutionEvents.Raise("Opened");
            Tell("folder opened: " + Path.GetFullPath(path));
        }

        /// <summary>
        /// Closes the solution or folder; a solution's user options are saved to its .suo first.
        /// </summary>
        public void Close()
        {
            if (!IsSolutionOpen)
                return;

            solutionEvents.Raise("BeforeClosing");
            if (!IsOpenFolder)
            {
                userOptions.Clear();
                foreach (var package in packages.OfType<IVsPersistSolutionOpts>())
                    package.SaveUserOptions(Persistence());
                Directory.CreateDirectory(Path.GetDirectoryName(SuoPath));
                using (var writer = new BinaryWriter(File.Create(SuoPath)))
                    foreach (var option in userOptions)
                    {
                        writer.Write(option.Key);
                        writer.Write(option.Value.Length);
                        writer.Write(option.Value);
                    }
            }

            userOptions.Clear();
            Projects.Clear();
            SolutionPath = "";
            IsSolutionOpen = IsOpenFolder = false;
            solutionEvents.Raise("AfterClosing");
            Tell("solution closed");
        }

        private string SuoPath => Path.Combine(Path.GetDirectoryName(SolutionPath), ".vs", Path.GetFileNameWithoutExtension(SolutionPath), "v17", ".suo");

        private IVsSolutionPersistence Persistence()
        {
            return Fake.Of<IVsSolutionPersistence>(
                ("SavePackageUserOpts", a =>
                {
                    var stream = new ComStream();
                    ((IVsPersistSolutionOpts)a[0]).WriteUserOptions(stream, (string)a[1]);
                    userOptions[(string)a[1]] = stream.ToArray();
                    return VSConstants.S_OK;
                }),
                ("LoadPackageUserOpts", a => userOptions.TryGetValue((string)a[1], out var data)
                    ? ((IVsPersistSolutionOpts)a[0]).ReadUserOptions(new ComStream(data), (string)a[1])
                    : VSConstants.S_OK));
        }

        public bool IsCommandAvailable(string name)
        {
            bool solution = IsSolutionOpen && !IsOpenFolder;
            if (name == "Tools.Options")
                return true;
            if (name == "Build.Cancel")
                return IsBuilding;
            if (name == "CMake.CMake.CancelBuild")
                return IsOpenFolder && IsBuilding;
            if (name.StartsWith("CMake.") || name.EndsWith("Document"))
                return IsOpenFolder && !IsBuilding;
            if (name == "Build.SolutionConfigurations" || name == "Build.SolutionPlatforms")
                return solution;
            return solution && !IsBuilding;
        }

        private static int CommandId(string name)
        {
            int index = Array.IndexOf(CommandNames, name);
            if (index < 0)
                throw new ArgumentException("Unknown command: " + name);
            return index + 1;
        }

        /// <summary>
        /// The command as the user gives it: CommandEvents.BeforeExecute first; unless a handler
        /// cancelled it, the IDE does its part (a build command starts a build). Returns whether
        /// the command was cancelled.
        /// </summary>
        public bool RunCommand(string name, string args = "")
        {
            // Only BeforeExecute is raised; AfterExecute never is, unlike Visual Studio, which
            // raises it once a command has run.
            var eventArgs = new object[] { CommandSet.ToString("B").ToUpperInvariant(), CommandId(name), null, null, false };
            commandEvents.Raise("BeforeExecute", eventArgs);
            if ((bool)eventArgs[4])
                return true;

            if (name == "Tools.Options")
                OptionsRequested?.Invoke(args);
            else if (name == "Build.Cancel" || name == "CMake.CMake.CancelBuild")
                CancelBuild();
            else if (new[] { "Build.Build", "Build.Rebuild", "Build.Clean", "Debug.Start", "ClassViewContextMenus.", "CMake." }.Any(name.StartsWith))
                BeginBuild(name.Contains("Rebuild") ? vsBuildAction.vsBuildActionRebuildAll : name.Contains("Clean") ? vsBuildAction.vsBuildActionClean : vsBuildAction.vsBuildActionBuild);
            return false;
        }

        /// <summary>
        /// Starts the IDE's build: OnBuildBegin, then UpdateSolution_Begin on each sink. Returns
        /// pfCancelUpdate; a cancelled update ends the build at once.
        /// </summary>
        public int BeginBuild(vsBuildAction action = vsBuildAction.vsBuildActionBuild)
        {
            // The build never moves forward or ends on its own. No per-project events such as
            // OnBuildProjConfigBegin are raised, and it lasts until EndBuild or CancelBuild is
            // called, unlike a real build.
            IsBuilding = true;
            buildEvents.Raise("OnBuildBegin", vsBuildScope.vsBuildScopeSolution, action);
            int cancelUpdate = 0;
            foreach (var sink in updateSolutionSinks.Values.ToList())
                sink.UpdateSolution_Begin(ref cancelUpdate);
            Tell("UpdateSolution_Begin: pfCancelUpdate=" + cancelUpdate);
            if (cancelUpdate != 0)
            {
                IsBuilding = false;
                buildEvents.Raise("OnBuildDone", vsBuildScope.vsBuildScopeSolution, action);
            }

            return cancelUpdate;
        }

        public void EndBuild(bool succeeded = true, bool cancelled = false)
        {
            if (!IsBuilding)
                return;

            foreach (var sink in updateSolutionSinks.Values.ToList())
                sink.UpdateSolution_Done(succeeded ? 1 : 0, 0, cancelled ? 1 : 0);
            IsBuilding = false;
            // OnBuildDone always reports the build action, whatever action began the build, unlike
            // Visual Studio, which reports the build's own action.
            buildEvents.Raise("OnBuildDone", vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
            Tell("UpdateSolution_Done: " + (cancelled ? "cancelled" : succeeded ? "succeeded" : "failed"));
        }

        /// <summary>
        /// The user's cancel during a build: UpdateSolution_Cancel on each sink, then the build
        /// ends as cancelled.
        /// </summary>
        public void CancelBuild()
        {
            if (!IsBuilding)
                return;

            foreach (var sink in updateSolutionSinks.Values.ToList())
                sink.UpdateSolution_Cancel();
            Tell("UpdateSolution_Cancel");
            EndBuild(false, true);
        }
    }
}

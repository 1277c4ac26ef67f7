using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using VisualStudio.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleTia.Tests
{
    /// <summary>
    /// One Visual Studio stand-in for the whole run, with the package loaded as Visual Studio
    /// loads it and the engine's stand-in installed; each test starts from a closed solution and
    /// cleared options.
    /// </summary>
    internal static class Vs
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "SyleTia.Tests", Guid.NewGuid().ToString("N"));
        public static readonly Ide Ide;
        public static readonly MenuCommandsPackage Package;
        public static readonly List<string> Reports = new List<string>();

        static Vs()
        {
            EngineStandIn.Install(Path.Combine(Folder, "registry"));
            Ide = Ide.Start();
            Ide.Report += text => { lock (Reports) Reports.Add(text); };
            Package = Ide.LoadPackage<MenuCommandsPackage>();
        }

        public static T Run<T>(Func<T> function) => Ide.Invoke(function);

        public static void Run(Action action) => Ide.Invoke(action);

        /// <summary>
        /// Ends any build, closes the solution and clears both option pages.
        /// </summary>
        public static void Reset()
        {
            Run(() =>
            {
                Ide.EndBuild();
                Ide.Close();
                Ide.LockedOptions.Clear();
                Page<GeneralOptionsPage>().ResetSettings();
                Page<IntegrationModePage>().IsExternalIntegration = false;
                OptionsProvider.Instance.ResetSuo();
            });
            WaitUntil(() => !BuildManager.IsRallebexing);
            EngineStandIn.SetBuilderValue("VersionText", "10.0.1");
            lock (Reports) Reports.Clear();
            Ide.ExecutedCommands.Clear();
        }

        public static T Page<T>() where T : DialogPage => (T)Package.GetDialogPage(typeof(T));

        public static BuildManager BuildManager => (BuildManager)typeof(MenuCommandsPackage)
            .GetField("buildManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Package);

        public static string NewSolution(params string[] projects)
        {
            var folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "App.sln");
            File.WriteAllText(path, string.Concat(projects.Select(p =>
                $"Project(\"{{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}}\") = \"{p}\", \"{p}\\{p}.vcxproj\", \"{{{Guid.NewGuid()}}}\"\r\nEndProject\r\n")));
            return path;
        }

        /// <summary>
        /// Opens the page as the Options dialog does, lets the test change its window, then
        /// applies it with OK or leaves it with Cancel.
        /// </summary>
        public static void WithOptionsPage<TPage, TControl>(Action<TControl> change, bool ok = true) where TPage : DialogPage
        {
            Run(() =>
            {
                var page = Page<TPage>();
                change((TControl)(object)OptionsDialog.Open(page));
                if (ok)
                    OptionsDialog.Apply(page);
                OptionsDialog.Close(page);
            });
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !Run(condition); i++)
                Thread.Sleep(25);
            Assert.True(Run(condition));
        }

        /// <summary>
        /// Runs the action on the UI thread and answers each message box that it shows; returns the
        /// boxes' texts.
        /// </summary>
        public static List<string> AnsweringMessageBoxes(Action action, DialogResult answer = DialogResult.OK)
        {
            var texts = new List<string>();
            bool done = false;
            var closer = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(50);
                    Run(() =>
                    {
                        foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                        {
                            texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                            box.DialogResult = answer;
                        }
                    });
                }
            });
            closer.Start();
            try
            {
                Run(action);
            }
            finally
            {
                Volatile.Write(ref done, true);
                closer.Join();
            }

            return texts;
        }
    }
}

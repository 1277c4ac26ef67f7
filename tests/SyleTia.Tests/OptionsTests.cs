/*
 * Tests for the options pages and the CheckList control, driven through their WinForms controls as
 * a user would. Vs.WithOptionsPage opens a page, hands its control to the test, and closes with OK
 * unless ok is false; the tests then read what OptionsProvider routes. Click and Descendants reach
 * the list view and check boxes inside CheckList, so clicks go through the same events as the
 * user's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyleTia.Tests
{
    public class OptionsTests
    {
        public OptionsTests() => Vs.Reset();

        /// <summary>
        /// Maps command name to handled state; a command listed twice would make ToDictionary
        /// throw.
        /// </summary>
        private static Dictionary<string, bool> States(IEnumerable<CommandState> states) => states.ToDictionary(s => s.Command, s => s.IsHandled);

        /// <summary>
        /// Walks the control tree depth-first and returns every nested control of type T, not only
        /// direct children.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(Control control) where T : Control =>
            control.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Descendants<T>(c)));

        /// <summary>
        /// Checks the item as the user's click does, through the list view.
        /// </summary>
        private static void Click(CheckList list, string command)
        {
            // List view items are looked up by key, which here is the command name; Single fails
            // if the control holds more than one list view.
            var item = Descendants<ListView>(list).Single().Items[command];
            item.Checked = !item.Checked;
        }

        [Fact]
        public void GeneralPageShowsTheStoredChoices()
        {
            // Stores RebuildSolution before the page opens; closing with ok false leaves the
            // stored choices unchanged.
            Vs.Run(() => Vs.Page<GeneralOptionsPage>().RebuildSolution = true);
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
            {
                var shown = States(control.ItemsState);
                Assert.True(shown["Build.RebuildSolution"]);
                Assert.False(shown["Build.BuildSolution"]);
                // Document commands are not listed while a solution rather than a folder is open.
                Assert.DoesNotContain("Build.BuildDocument", shown.Keys);
            }, ok: false);
        }

        [Fact]
        public void CheckedCommandsAreRoutedAfterOkOnly()
        {
            // The first page is closed with OK, so Clean Solution is routed. The second is closed
            // with ok false, so its Debug.Start choice is discarded.
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
                control.ItemsState = new[] { new CommandState("Build.CleanSolution", true) });
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
                control.ItemsState = new[] { new CommandState("Debug.Start", true) }, ok: false);

            Vs.Run(() =>
            {
                Assert.True(OptionsProvider.GetCommandState("Build.CleanSolution"));
                Assert.False(OptionsProvider.GetCommandState("Debug.Start"));
                // A command that is not in the list at all gives null rather than false.
                Assert.Null(OptionsProvider.GetCommandState("Tools.Options"));
            });
        }

        [Fact]
        public void PerSolutionCommandsWinOnlyWithASolutionAndTheBoxChecked()
        {
            Vs.Run(() => Vs.Ide.OpenSolution(Vs.NewSolution("App")));
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
            {
                Assert.True(control.IsSuoEnabled);
                control.IsSuoChecked = true;
                control.SuoCommandsState = new[] { new CommandState("Build.BuildSolution", true) };
            });
            Assert.True(Vs.Run(() => OptionsProvider.GetCommandState("Build.BuildSolution")));

            // Unchecking the per-solution box makes the general state, where Build Solution is not
            // handled, apply again.
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control => control.IsSuoChecked = false);
            Assert.False(Vs.Run(() => OptionsProvider.GetCommandState("Build.BuildSolution")));

            Vs.Run(() =>
            {
                OptionsProvider.Instance.IsSuo = true;
                OptionsProvider.Instance.SuoCommandsState = new List<CommandState> { new CommandState("Build.BuildSolution", true) };
                // Once the solution is closed, per-solution states no longer count, even with
                // IsSuo set.
                Vs.Ide.Close();
                Assert.False(OptionsProvider.GetCommandState("Build.BuildSolution"));
            });
        }

        [Fact]
        public void OpenFolderShowsDocumentCommandsAndNoPerSolutionSettings()
        {
            Vs.Run(() =>
            {
                OptionsProvider.Instance.IsSuo = true;
                // IsSuo is set before the folder opens, yet the page shows the per-solution box
                // both disabled and unchecked.
                Vs.Ide.OpenFolder(Vs.Folder);
            });
            Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
            {
                Assert.Contains("Build.BuildDocument", States(control.ItemsState).Keys);
                Assert.False(control.IsSuoEnabled);
                Assert.False(control.IsSuoChecked);
            }, ok: false);
        }

        [Fact]
        public void BatchBuildFollowsTheUnappliedIntegrationChoice()
        {
            // Toggles the integration box without applying it, then clicks Batch Build on the
            // general page and reports the state shown. In external mode the click checks it; in
            // internal mode it stays unchecked, as the item is disabled there.
            bool BatchBuildAfterClick(bool external)
            {
                bool handled = false;
                Vs.WithOptionsPage<IntegrationModePage, CheckBox>(box => box.Checked = external, ok: false);
                Vs.WithOptionsPage<GeneralOptionsPage, GeneralOptionsControl>(control =>
                {
                    control.ItemsState = new[] { new CommandState("Build.BatchBuild", false) };
                    Click(Descendants<CheckList>(control).First(), "Build.BatchBuild");
                    handled = States(control.ItemsState)["Build.BatchBuild"];
                }, ok: false);
                return handled;
            }

            Assert.True(BatchBuildAfterClick(true));
            Assert.False(BatchBuildAfterClick(false));
            // Neither page was applied, so the stored integration mode stays internal.
            Assert.False(Vs.Run(() => Vs.Page<IntegrationModePage>().IsExternalIntegration));
        }

        [Fact]
        public void CheckListRules()
        {
            Vs.Run(() =>
            {
                var list = new CheckList();
                list.Add(new[] { "Build.BuildSolution", "Build.BatchBuild", "Debug.Start" });
                list.AddCmakeListViewElements();
                // Adding the CMake items a second time adds nothing: three commands plus three
                // CMake items make six.
                list.AddCmakeListViewElements();
                Assert.Equal(6, list.ItemsState.Count());

                // Select all and clear all reach a disabled item; a click does not, and the item
                // comes back enabled with the state it kept.
                list.SetCommandEnabled("Build.BatchBuild", false);
                // The only check box in the list is select all.
                var selectAll = Descendants<CheckBox>(list).Single();
                selectAll.Checked = true;
                Assert.All(list.ItemsState, s => Assert.True(s.IsHandled));
                selectAll.Checked = false;
                // The click on the disabled item is ignored, so clearing all leaves every state
                // false.
                Click(list, "Build.BatchBuild");
                Assert.All(list.ItemsState, s => Assert.False(s.IsHandled));
                selectAll.Checked = true;
                // Select all set the disabled item to checked, and it keeps that state when
                // enabled again.
                list.SetCommandEnabled("Build.BatchBuild", true);
                Assert.True(Descendants<ListView>(list).Single().Items["Build.BatchBuild"].Checked);
                list.RemoveCmakeListViewElements();
                Assert.Equal(3, list.ItemsState.Count());
            });

            Vs.Run(() => Vs.Ide.OpenFolder(Vs.Folder));
            Vs.Run(() =>
            {
                var list = new CheckList();
                list.Add(new[] { "Build.BuildSolution", "Build.CleanSolution", "Debug.Start" });
                list.AddCmakeListViewElements();
                // Checking Build Solution also checks the commands linked to it, Debug.Start and
                // Build Document, while Clean Document stays unchecked.
                list.ItemsState = new[] { new CommandState("Build.BuildSolution", true) };
                // Disabling a command keeps its state and leaves the commands linked to it alone.
                list.SetCommandEnabled("Build.BuildSolution", false);
                var linked = States(list.ItemsState);
                Assert.True(linked["Build.BuildSolution"] && linked["Debug.Start"] && linked["Build.BuildDocument"]);
                Assert.False(linked["Build.CleanDocument"]);
                list.SetCommandEnabled("Build.BuildSolution", true);

                // Unchecking Build Document unchecks Build Solution and Debug.Start with it;
                // checking Clean Document checks Clean Solution.
                Click(list, "Build.BuildDocument");
                Click(list, "Build.CleanDocument");
                linked = States(list.ItemsState);
                Assert.False(linked["Build.BuildSolution"] || linked["Debug.Start"]);
                Assert.True(linked["Build.CleanSolution"]);
            });
        }
    }
}

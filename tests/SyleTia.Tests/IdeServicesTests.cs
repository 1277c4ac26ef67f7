using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyleTia.Utilities;
using Xunit;

namespace SyleTia.Tests
{
    public class IdeServicesTests
    {
        private const string ConcurrentBuilds = "Environment/ProjectsAndSolution/ConcurrentBuilds";

        public IdeServicesTests() => Vs.Reset();

        [Fact]
        public void PerSolutionOptionsAreSavedWithTheSolutionAndReadBack()
        {
            var solution = Vs.NewSolution("App");
            Vs.Run(() =>
            {
                Vs.Ide.OpenSolution(solution);
                // Closing the solution saves the per-solution choices; ResetSuo drops them from
                // memory, so the values seen after reopening can only come from the solution's
                // saved data.
                OptionsProvider.Instance.IsSuo = true;
                OptionsProvider.Instance.SuoCommandsState = new List<CommandState> { new CommandState("Build.CleanSelection", true) };
                Vs.Ide.Close();
                OptionsProvider.Instance.ResetSuo();

                Vs.Ide.OpenSolution(solution);
                Assert.True(OptionsProvider.Instance.IsSuo);
                Assert.Equal(new[] { "Build.CleanSelection" }, OptionsProvider.Instance.SuoCommandsState.Where(s => s.IsHandled).Select(s => s.Command));
            });
        }

        [Fact]
        public void ToolOutputFillsTheErrorListUntilTheNextBuildOrClose()
        {
            var solution = Vs.NewSolution("App");
            var project = Path.Combine(Path.GetDirectoryName(solution), "App", "App.vcxproj");
            const string output = "a.cpp(3,7): error C2143: missing ';'\na.cpp(9): warning C4100: unused\n";
            Vs.Run(() =>
            {
                Vs.Ide.OpenSolution(solution);
                // True means the output contained errors. The second call with the same output
                // adds no duplicate rows, so two rows remain.
                Assert.True(ErrorListService.Instance.ProcessToolOutput(output, "cl", project));
                ErrorListService.Instance.ProcessToolOutput(output, "cl", project);
                // Tool positions become zero-based: (3,7) is shown as (2,6), and a line with no
                // column, (9), as (8,0).
                Assert.Equal(new[] { "EC_ERROR a.cpp(2,6): C2143 missing ';'", "EC_WARNING a.cpp(8,0): C4100 unused" }, Vs.Ide.ErrorListRows);

                // A new build with false clears the list at once; output given after it is cleared
                // again when the solution closes.
                ErrorListService.Instance.OnBuildBegin(false);
                Assert.Empty(Vs.Ide.ErrorListRows);
                ErrorListService.Instance.ProcessToolOutput(output, "cl", project);
                Vs.Ide.Close();
                Assert.Empty(Vs.Ide.ErrorListRows);
            });
        }

        [Fact]
        public void ErrorsAfterACleanAcceleratedBuildShowTheErrorList()
        {
            Vs.Run(() =>
            {
                Vs.Ide.OpenSolution(Vs.NewSolution("App"));
                // A build that began with true and completed with no errors does not open the
                // Error List; errors that arrive after completion do.
                ErrorListService.Instance.OnBuildBegin(true);
                GlobalEvents.RaiseBuildComplete();
                Assert.DoesNotContain("window activated: Error List", Vs.Reports);
                ErrorListService.Instance.ProcessToolOutput("b.cpp(1,1): error C1004: unexpected end of file\n", "cl", "App.vcxproj");
                Assert.Contains("window activated: Error List", Vs.Reports);
            });
        }

        [Fact]
        public void ConcurrentBuildsIsRaisedAndRestoredAndAFailedWriteIsRetried()
        {
            var original = Vs.Ide.Options[ConcurrentBuilds];
            Vs.Run(() =>
            {
                // While the option is locked the override write fails and the value stays. Once
                // unlocked, the next OverrideProperties call writes it again, and the value
                // changes.
                Vs.Ide.LockedOptions.Add(ConcurrentBuilds);
                VsPropertyOverrideService.Instance.OverrideProperties();
                Assert.Equal(original, Vs.Ide.Options[ConcurrentBuilds]);

                Vs.Ide.LockedOptions.Clear();
                VsPropertyOverrideService.Instance.OverrideProperties();
                Assert.NotEqual(original, Vs.Ide.Options[ConcurrentBuilds]);

                // The IDE's own build start restores it too.
                Vs.Ide.BeginBuild();
                Assert.Equal(original, Vs.Ide.Options[ConcurrentBuilds]);
            });
        }
    }
}

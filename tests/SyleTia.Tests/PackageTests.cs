/*
 * Starts the package afresh and checks that its initialization registered the build-solution
 * command, created the options provider and logged its start.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Xunit;

namespace SyleTia.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so Vs.Reset runs before each one.
        /// </summary>
        public PackageTests() => Vs.Reset();

        [Fact]
        public void PackageStartsWithItsCommandsOptionsAndLog()
        {
            var commandService = (IMenuCommandService)((IServiceProvider)Vs.Package).GetService(typeof(IMenuCommandService));
            Assert.NotNull(commandService.FindCommand(new CommandID(MenuCommands.CommandSet, MenuCommands.cmdBuildSolution)));
            Assert.NotNull(OptionsProvider.Instance);
            // FileShare.ReadWrite allows reading while the log is still held open for writing, and
            // the process id in the line ties the entry to this run.
            using (var log = new StreamReader(new FileStream(MenuCommandsPackage.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(log.ReadToEnd().Split('\n'), line => line.Contains($"[{System.Diagnostics.Process.GetCurrentProcess().Id}") && line.Contains(" InitializeAsync: Extension"));
        }
    }
}

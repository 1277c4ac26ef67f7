using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using SyleTia.BuildCommon;
using SyleTia.ErrorList;
using SyleTia.Hook;
using SyleTia.Utilities;
using Xunit;

namespace SyleTia.Tests
{
    public class EngineSideTests
    {
        [Fact]
        public void CmdSplitterTakesQuotedTokensAndTheApplication()
        {
            // With no application given, the first token is the application. A token quoted as a
            // whole loses its quotes, the double space yields no empty token, and x"y z" stays one
            // token with its quotes, since the quote starts inside it.
            var split = new CmdSplitter(null, "\"/opt/ms build/MSBuild.exe\"  /nodemode:1 \"a b\" x\"y z\"");
            Assert.Equal("/opt/ms build/MSBuild.exe", split.ApplicationFullPath);
            Assert.Equal(new[] { "/nodemode:1", "a b", "x\"y z\"" }, split.ArgumentsArray);
            // The match is on the whole file name of the application, ignoring case, so
            // "build.exe" is not a match for MSBuild.exe.
            Assert.True(split.IsAppI("msbuild.EXE"));
            Assert.False(split.IsAppI("build.exe"));

            // An application passed separately is trimmed, and then every token of the command
            // line, "cl.exe" included, counts as an argument.
            var named = new CmdSplitter(" /usr/bin/cl.exe ", "cl.exe /c a.cpp");
            Assert.Equal("/usr/bin/cl.exe", named.ApplicationFullPath);
            Assert.Equal(new[] { "cl.exe", "/c", "a.cpp" }, named.ArgumentsArray);
        }

        [Theory]
        [InlineData("Build.RebuildSolution", 1u)]
        [InlineData("Build.RebuildSelection", 1u)]
        [InlineData("Build.CleanSelection", 2u)]
        [InlineData("Build.BatchBuild", 4u)]
        [InlineData("Build.BuildSolution", 0u)]
        [InlineData("build.rebuildsolution", 0u)]
        public void CommandBuildFlags(string command, uint flags)
        {
            Assert.Equal((BuildManager.BuildFlags)flags, Commands.GetCommandBuildFlags(command));
        }

        [Fact]
        public void ToolOutputBecomesZeroBasedErrorsAndWarnings()
        {
            var errors = new List<BuildError>();
            // Messages go through MSBuild's TaskLoggingHelper, which reads canonical
            // "file(line,col): error code: text" lines and hands them to the engine that collects
            // the errors.
            var log = new TaskLoggingHelper(new ListErrorsEngine(errors, "cl", "App", "/src/App.vcxproj"), "RalleBexTask");
            log.LogMessagesFromStream(new StringReader("c:\\src\\a.cpp(12,5): error C2065: 'x': undeclared identifier\nb.h(3): warning C4244: conversion\nplain text\n"), MessageImportance.High);

            Assert.Equal(2, errors.Count);
            Assert.Equal(__VSERRORCATEGORY.EC_ERROR, errors[0].ErrorSeverity);
            Assert.Equal(("c:\\src\\a.cpp", 11, 4, "C2065", "'x': undeclared identifier"), (errors[0].DocumentName, errors[0].Line, errors[0].Column, errors[0].ErrorCode, errors[0].Text));
            Assert.Equal(__VSERRORCATEGORY.EC_WARNING, errors[1].ErrorSeverity);
            // A line with no column gets column 0, and the line that is not canonical yields no
            // error, so two entries remain.
            Assert.Equal((2, 0, "cl", "/src/App.vcxproj"), (errors[1].Line, errors[1].Column, errors[1].BuildTool, errors[1].ProjectPath));
        }

        /// <summary>
        /// MSBuild's .NET Framework assembly cannot BeginBuild under Mono on Linux (it takes the
        /// Linux branch of its temp folder code, which that build leaves out), so the hooks are
        /// checked as applied to the real package and removed again.
        /// </summary>
        [Fact]
        public void HooksPatchMSBuildUntilRemoved()
        {
            Vs.Reset();
            var msbuild = typeof(Microsoft.Build.Execution.BuildManager);
            var patched = new (MethodBase Method, string Hook)[]
            {
                (msbuild.GetMethod("EndBuild"), "EndBuildPostfix"),
                (msbuild.GetMethod("HandleNodeShutdown", BindingFlags.Instance | BindingFlags.NonPublic), "HandleNodeShutdown"),
                (msbuild.Assembly.GetType("Microsoft.Build.BackEnd.BuildRequestConfiguration").GetMethod("Translate"), "BuildRequestTranslate"),
                (typeof(System.IO.Pipes.NamedPipeClientStream).GetMethod("Connect", new[] { typeof(int) }), "NamedPipeClientStreamConnect")
            };
            // Lists the names of the prefix and postfix methods Harmony has on a method, or
            // nothing if it was never patched.
            IEnumerable<string> Hooks(MethodBase method)
            {
                var info = Harmony.GetPatchInfo(method);
                return info == null ? Enumerable.Empty<string>() : info.Prefixes.Concat(info.Postfixes).Select(p => p.PatchMethod.Name);
            }

            // Another component's patch outlives the extension's own.
            var other = new Harmony("SyleTia.Tests.Other");
            // Patches EndBuild under another Harmony id before the extension's hooks go on, so the
            // test can show that removing them leaves this patch alone.
            other.Patch(patched[0].Method, postfix: new HarmonyMethod(typeof(EngineSideTests).GetMethod(nameof(OtherComponentsHook), BindingFlags.Static | BindingFlags.NonPublic)));

            NetHookHelper.InitializeHooks();
            Assert.All(patched, p => Assert.Contains(p.Hook, Hooks(p.Method)));

            NetHookHelper.UnInitializeHooks();
            Assert.All(patched, p => Assert.DoesNotContain(p.Hook, Hooks(p.Method)));
            Assert.Equal(new[] { nameof(OtherComponentsHook) }, Hooks(patched[0].Method));
            // Removes the foreign patch so later tests see MSBuild unpatched.
            other.UnpatchAll(other.Id);
        }

        private static void OtherComponentsHook()
        {
        }

        [Fact]
        public void SuoCommandsKeepTheDefaultOrderAndDropUnknownCommands()
        {
            Vs.Reset();
            // The setter is given three commands, one of them unknown, in an order that is not the
            // default.
            OptionsProvider.Instance.SuoCommandsState = new List<CommandState>
            {
                new CommandState("Debug.Start", true),
                new CommandState("Build.Unknown", true),
                new CommandState("Build.BuildSolution", true)
            };

            var states = OptionsProvider.Instance.SuoCommandsState;
            // Reading back gives the full default list of eight, in default order. The unknown
            // command is dropped, and commands that were not given, such as the second, are not
            // handled.
            Assert.Equal(8, states.Count);
            Assert.Equal(("Build.BuildSolution", true), (states[0].Command, states[0].IsHandled));
            Assert.Equal(("Debug.Start", true), (states[7].Command, states[7].IsHandled));
            Assert.DoesNotContain(states, s => s.Command == "Build.Unknown");
            Assert.False(states[1].IsHandled);
        }
    }
}

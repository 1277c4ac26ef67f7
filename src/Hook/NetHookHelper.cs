/*
 * Patches MSBuild and core library methods inside the host process so that, during a build
 * session, MSBuild worker node launches go to a MimBuilder instead of the native CreateProcess,
 * and node pipe connections can be cancelled. InitializeHooks must run first. It installs a detour
 * on MSBuild's CreateProcess and Harmony patches on pipe connect, environment lookup, build end,
 * node shutdown and request translation, and it caches reflection handles. InitializeBuild and
 * ResetBuild bracket a session: they set or clear the shared cancellation token and builder, and
 * they force MSBuild's DisableNodeReuse trait on for the session. Hooks that consult this shared
 * state keep the original behavior when it is null.
 */
namespace SyleTia.Hook
{
using EnvDTE;
using EnvDTE80;
using HarmonyLib;
using SyleTia.Utilities;
using RallebexShared;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using StackFrame = System.Diagnostics.StackFrame;

    internal static class NetHookHelper
    {
        /// <summary>
        /// Guards msbuildConnectCancellation; a null token means no session, so
        /// NamedPipeClientStreamConnect lets the original Connect run.
        /// </summary>
        private static readonly object msbuildConnectLock = new object();
        private static CancellationToken? msbuildConnectCancellation;

        /// <summary>
        /// Guards mimBuilder in SetBuildParams, ResetMimBuilder and CreateProcess; while mimBuilder
        /// is null, the CreateProcess detour calls the native function.
        /// </summary>
        private static readonly object mimBuilderLock = new object();

        private static MimBuilder mimBuilder;

        /// <summary>
        /// Makes repeated InitializeHooks calls no-ops until UnInitializeHooks clears it; it stays
        /// false if InitializeHooks throws partway.
        /// </summary>
        private static bool isInitialized = false;

        public delegate void CreateProcessInjectionFailedDelegate(string str);
        /// <summary>
        /// Raised with a message when routing a launch to the builder throws, or when project
        /// property overrides fail; in CreateProcess, a subscriber's exception is swallowed.
        /// </summary>
        public static event CreateProcessInjectionFailedDelegate CreateProcessInjectionFailed;

        /// <summary>
        /// The Harmony id lets UnInitializeHooks remove only the patches made through this
        /// instance.
        /// </summary>
        private static Harmony harmonyHook = new Harmony("RalleBex.VsExtention.Common");

        /// <summary>
        /// Raised after every BuildManager.EndBuild through the postfix, with null sender and args,
        /// whether or not a session is active.
        /// </summary>
        public static event EventHandler EndBuild;

        public static MethodInfo TextDocDataSetUserDefinedReadOnlyInfo = null;
        public static MethodInfo TextDocDataGetBufferAdapterInfo = null;
        /// <summary>
        /// Filled by InitializeHooks and used by BuildRequestTranslate to build
        /// ProjectPropertyInstance objects from a name and a value.
        /// </summary>
        private static ConstructorInfo projectPropertyConstructor = null;

        private static BuildTraits microsoftBuildTraits = new BuildTraits();
        /// <summary>
        /// Holds the trait value seen at InitializeBuild; it is null when the Traits field was not
        /// found or its value is not a bool.
        /// </summary>
        private static Boolean? saveDisableNodeReuse = null;

        public static void ResetMimBuilder()
        {
            lock (mimBuilderLock)
            {
                mimBuilder = null; // otherwise will take effect also in regular devenv executions
            }
        }

        internal static void InitializeBuild(CancellationToken? msbuildConnectCancellation, MimBuilder mimBuilder)
        {
            SetBuildParams(msbuildConnectCancellation, mimBuilder);

            // If the trait was already true, it is left alone and ResetBuild will not touch it;
            // only a saved false is overridden and later restored.
            saveDisableNodeReuse = microsoftBuildTraits.DisableNodeReuse?.GetValue(microsoftBuildTraits.Instance) as bool?;

            if (saveDisableNodeReuse == false)
            {
                microsoftBuildTraits.DisableNodeReuse.SetValue(microsoftBuildTraits.Instance, true);
            }
        }

        internal static void ResetBuild()
        {
            SetBuildParams(null, null);

            // Uses the value saved by the most recent InitializeBuild; this method does not clear
            // it.
            if (saveDisableNodeReuse == false)
            {
                microsoftBuildTraits.DisableNodeReuse.SetValue(microsoftBuildTraits.Instance, false);
            }
        }

        private static void SetBuildParams(CancellationToken? msbuildConnectCancellation, MimBuilder mimBuilder)
        {
            // Each field is written under the same lock that guards it in
            // NamedPipeClientStreamConnect or CreateProcess.
            lock (msbuildConnectLock)
            {
                NetHookHelper.msbuildConnectCancellation = msbuildConnectCancellation;
            }

            lock (mimBuilderLock)
            {
                NetHookHelper.mimBuilder = mimBuilder;
            }
        }

        public static void InitializeHooks()
        {
            if (NetHookHelper.isInitialized)
            {
                return;
            }
            var msBuildAssembly = NetHook.GetAssembly("Microsoft.Build");
            var editorImplementationAssembly = NetHook.GetAssembly("Microsoft.VisualStudio.Editor.Implementation");
            var mscorlibAssembly = NetHook.GetAssembly("mscorlib");

            var createProcessOrigMethod = NetHook.Method(msBuildAssembly, "Microsoft.Build.BackEnd.NativeMethods:CreateProcess");
            var createProcessCustomMethod = NetHook.Method(typeof(NetHookHelper), "CreateProcess");
            // error starts as the not-found message and is replaced by DetourMethod's result; any
            // non-null value aborts before the Harmony patches are made, and isInitialized stays
            // false.
            string error = "Can't get MethodInfo of Microsoft.Build.BackEnd.NativeMethods:CreateProcess";
            if (createProcessOrigMethod != null)
            {
                error = Memory.DetourMethod(createProcessOrigMethod, createProcessCustomMethod);
            }
            if (error != null)
            {
                throw new Exception(error);
            }

            // Only the Connect(int timeout) overload is patched.
            var connectMethod = AccessTools.Method(typeof(NamedPipeClientStream), name: "Connect", parameters: new Type[] { typeof(int) });
            var connectCustomMethod = NetHook.Method(typeof(NetHookHelper), "NamedPipeClientStreamConnect");
            NetHookHelper.harmonyHook.Patch(connectMethod, prefix: new HarmonyMethod(connectCustomMethod));

            var getEnvironmentVariableOrig = NetHook.Method(mscorlibAssembly, "System.Environment:GetEnvironmentVariable", new Type[] {typeof(string)});
            var getEnvironmentVariableCustom = NetHook.Method(typeof(NetHookHelper), "GetEnvironmentVariable");
            NetHookHelper.harmonyHook.Patch(getEnvironmentVariableOrig, prefix: new HarmonyMethod(getEnvironmentVariableCustom));

            var buildManagerType = msBuildAssembly.GetType("Microsoft.Build.Execution.BuildManager");
            NetHookHelper.harmonyHook.Patch(NetHook.Method(buildManagerType, "EndBuild"), postfix: new HarmonyMethod(NetHook.Method(typeof(NetHookHelper), nameof(EndBuildPostfix))));
            NetHookHelper.harmonyHook.Patch(NetHook.Method(buildManagerType, "HandleNodeShutdown"), prefix: new HarmonyMethod(NetHook.Method(typeof(NetHookHelper), nameof(HandleNodeShutdown))));
            // Harmony fills the prefix's ____project and ____projectFullPath parameters from the
            // private fields _project and _projectFullPath of the BuildRequestConfiguration.
            NetHookHelper.harmonyHook.Patch(NetHook.Method(msBuildAssembly, "Microsoft.Build.BackEnd.BuildRequestConfiguration:Translate"), prefix: new HarmonyMethod(NetHook.Method(typeof(NetHookHelper), nameof(BuildRequestTranslate))));
            projectPropertyConstructor = AccessTools.Constructor(msBuildAssembly.GetType("Microsoft.Build.Execution.ProjectPropertyInstance"), new[] { typeof(string), typeof(string) });
            TextDocDataGetBufferAdapterInfo = NetHook.Method(editorImplementationAssembly, "Microsoft.VisualStudio.Editor.Implementation.TextDocData:GetBufferAdapter");
            TextDocDataSetUserDefinedReadOnlyInfo = NetHook.Method(editorImplementationAssembly, "Microsoft.VisualStudio.Editor.Implementation.TextDocData:SetUserDefinedReadOnly");

            // throwOnError false lets hooks install on an MSBuild without this type;
            // DisableNodeReuse then stays null and InitializeBuild and ResetBuild skip the
            // override.
            Type traitsType = msBuildAssembly.GetType("Microsoft.Build.Utilities.Traits", throwOnError: false);
            microsoftBuildTraits.DisableNodeReuse = traitsType?.GetField("DisableNodeReuse");
            if (microsoftBuildTraits.DisableNodeReuse != null)
            {
                microsoftBuildTraits.Instance = traitsType?.GetProperty("Instance")?.GetValue(null);
            }


            NetHookHelper.isInitialized = true;
        }

        public static void UnInitializeHooks()
        {
            try
            {
                // Removes only this extension's Harmony patches, not those of other components;
                // the CreateProcess detour is left in place, but with no builder set it calls the
                // native function.
                NetHookHelper.harmonyHook.UnpatchAll(NetHookHelper.harmonyHook.Id);
            }
            catch
            {
            }

            NetHookHelper.isInitialized = false;
        }

        private static void EndBuildPostfix()
        {
            EndBuild?.Invoke(null, null);
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original Connect run. That happens when no
        /// session is set, or when the code two frames up is not declared by
        /// NodeProviderOutOfProcBase, which MSBuild uses to connect to nodes.
        /// </summary>
        public static bool NamedPipeClientStreamConnect(NamedPipeClientStream __instance, int timeout)
        {
            CancellationToken cancellationToken;
            lock (msbuildConnectLock)
            {
                if (msbuildConnectCancellation == null)
                    return true;

                cancellationToken = msbuildConnectCancellation.Value;
            }

            StackFrame frame = new StackFrame(2);
            if (frame.GetMethod().DeclaringType?.FullName != "Microsoft.Build.BackEnd.NodeProviderOutOfProcBase") // connect to node
                return true;


            try
            {
                // Runs ConnectAsync synchronously so the session token can end a wait of up to
                // timeout ms. Cancellation is rethrown as TimeoutException, the type Connect
                // throws on timeout. Returning false then skips the original Connect, since the
                // pipe is already connected.
                ThreadHelper.JoinableTaskFactory.Run(async () => await __instance.ConnectAsync(timeout, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException();
            }

            return false;
        }

        /// <summary>
        /// Prefix with no session check, and it always lets the original run: a packet whose
        /// _reason is ConnectionFailed is rewritten to Error before BuildManager handles it.
        /// </summary>
        private static void HandleNodeShutdown(object __instance, int node, object shutdownPacket)
        {
            var reason = (NodeShutdownReason?)NetHook.FieldValue("_reason", shutdownPacket);
            if (reason != null && reason == NodeShutdownReason.ConnectionFailed)
            {
                NetHook.FieldValueSet("_reason", shutdownPacket, NodeShutdownReason.Error);
            }
        }

        /// <summary>
        /// The name match is case-insensitive. When a builder is set and the lookup comes from
        /// BuildParameters, the result "1" is returned and the real lookup is skipped. All other
        /// variables and callers get the real environment value.
        /// </summary>
        private static bool GetEnvironmentVariable(string variable, ref string __result)
        {
            if (mimBuilder != null && variable.EqualsCaseInsensitive("MSBUILDDISABLENODEREUSE")) //ShouldUseEngine
            {
                StackFrame frame = new StackFrame(2);
                if (frame.GetMethod().DeclaringType?.FullName == "Microsoft.Build.Execution.BuildParameters")
                {
                    __result = "1"; //true
                    return false;
                }
            }
            return true; // execute original function
        }


        /// <summary>
        /// Detour with the same signature as MSBuild's NativeMethods.CreateProcess. An MsBuild.exe
        /// launch without /nodeReuse:true during a session goes to the builder. An exception while
        /// parsing or checking the command line raises the event and fails the launch. Every other
        /// launch reaches the native function.
        /// </summary>
        private static bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            ref NativeMethods.SECURITY_ATTRIBUTES lpProcessAttributes,
            ref NativeMethods.SECURITY_ATTRIBUTES lpThreadAttributes,
            [In, MarshalAs(UnmanagedType.Bool)]
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            [In]
            ref NativeMethods.STARTUP_INFO lpStartupInfo,
            out NativeMethods.PROCESS_INFORMATION lpProcessInformation
            )
        {
            // The out parameter must be assigned on every path, including the early false returns.
            lpProcessInformation = new NativeMethods.PROCESS_INFORMATION();
            string exceptionString = null;

            lock (mimBuilderLock)
            {
                if (mimBuilder != null)
                {
                    try
                    {
                        var cmdSplitter = new CmdSplitter(lpApplicationName, lpCommandLine);
                        // /nodeReuse:true is matched as one exact argument, so launches that ask
                        // for reuse in another spelling are still routed to the builder.
                        if (cmdSplitter.IsAppI("MsBuild.exe") && !cmdSplitter.ArgumentsArray.Contains("/nodeReuse:true"))
                        {
                            // Note: Mim class variable fields should not be used because of recursion.
                            try
                            {
                                lpProcessInformation = mimBuilder.CreateProcess(
                                    lpApplicationName,
                                    lpCommandLine,
                                    bInheritHandles,
                                    dwCreationFlags,
                                    lpEnvironment,
                                    lpCurrentDirectory,
                                    lpStartupInfo);
                            }
                            catch (Exception)
                            {
                                // A builder failure becomes process id -1, so the launch reports
                                // false without raising the event; for example, a returned id of
                                // 4120 yields true and -1 yields false.
                                lpProcessInformation.dwProcessId = -1; // ignore
                            }

                            return lpProcessInformation.dwProcessId > 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // The message is kept so the event can be raised after the lock is
                        // released.
                        exceptionString = e.Message;
                    }
                }
            }
            if (exceptionString != null)
            {
                try
                {
                    NetHookHelper.CreateProcessInjectionFailed?.Invoke(exceptionString);
                }
                catch (Exception)
                {}

                // The native launch is not attempted after a failed command-line check.
                return false;
            }

            return NativeMethods.CreateProcess(lpApplicationName, lpCommandLine, ref lpProcessAttributes, ref lpThreadAttributes, bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
        }

        /// <summary>
        /// Prefix on BuildRequestConfiguration.Translate. During a session it sets
        /// UseHostCompilerIfAvailable and UseSharedCompilation to "false" in each .csproj's
        /// _properties, and the original Translate then runs. Projects with other extensions, or
        /// with a null _project, are left unchanged.
        /// </summary>
        private static void BuildRequestTranslate(object ____project, string ____projectFullPath)
        {
            if (mimBuilder != null)
            {
                try
                {
                    if (____project != null && Path.GetExtension(____projectFullPath).EqualsCaseInsensitive(".csproj"))
                    {
                        var projectProperties = NetHook.FieldValue("_properties", ____project);
                        // The set_Item indexer setter adds the property or replaces one with the
                        // same name.
                        var setItemMethod = NetHook.Method(projectProperties.GetType(), "set_Item");
                        var hostCompilerProperty = projectPropertyConstructor.Invoke(new object[] { "UseHostCompilerIfAvailable", "false" });
                        var shareCompilationProperty = projectPropertyConstructor.Invoke(new object[] { "UseSharedCompilation", "false" });
                        setItemMethod.Invoke(projectProperties, new object[] { "UseHostCompilerIfAvailable", hostCompilerProperty });
                        setItemMethod.Invoke(projectProperties, new object[] { "UseSharedCompilation", shareCompilationProperty });
                    }
                }
                catch {
                    // Any reflection failure is reported once per request; the build goes on with
                    // the project's own property values.
                    NetHookHelper.CreateProcessInjectionFailed?.Invoke("Could not override properties of one or more projects before building.");
                }
            }
        }

        public static void ResetLog(string logPath)
        {

        }

    }

    /// <summary>
    /// Holds MSBuild's Traits singleton and its DisableNodeReuse field; both stay null when
    /// InitializeHooks cannot find them.
    /// </summary>
    struct BuildTraits
    {
        public object Instance { get; set; }
        public FieldInfo DisableNodeReuse { get; set; }
    }
}

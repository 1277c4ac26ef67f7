/*
 * Loads a native add-in library from a folder found through IbRegistry, binds its exports to
 * managed delegates and forwards IDE commands and build requests to it. The constructor takes the
 * DTE, UI shell and output window, subscribes to shutdown, window-activation and solution-closing
 * events, and creates three callback delegates. InitDll, which HandleCommand calls before every
 * command, loads the library, checks the version, initializes it and hands those callbacks over
 * through BindCallbacks. The native code then calls back to raise BuildCompleteHandler and
 * ShowTaskOutputHandler or to clear output. The dllInitialized flag decides whether UnInit,
 * ResetIdeMonitor, IsBuilding and FreeLibrary are called.
 */
using System;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SyleTia.Utilities;
using Microsoft.Win32;

namespace SyleTia
{
    /// <summary>
    /// Holds the library handle and the delegates resolved from it. Every native delegate stays
    /// null until InitDll resolves it.
    /// </summary>
    internal sealed class BuildManager : IDisposable
    {
        #region ExternalAPIDelegates

        /// <summary>
        /// Together with the minor value, this sets the lowest accepted version to 9.6. For
        /// example, 9.5 and 8.9 are refused, while 9.6 and 10.0 pass.
        /// </summary>
        private static readonly int IbMinimalMajorVersion = 9;
        private static readonly int IbMinimalMinorVersion = 6;

        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool BindCallbacksDelegate(StdProc buildCompleteCallback, ShowTaskOutputCallback showTaskOutputCallback, ClearOutputCallback clearOutputCallback);
        //----------------------------------------------------------------------
        [Flags]
        public enum BuildFlags : uint
        {
            None = 0,
            /// <summary>
            /// The values are single bits, so they combine with bitwise OR; for example, Rebuild |
            /// Clean is 3. Make sits on the top bit, apart from the low build-kind bits.
            /// </summary>
            Rebuild = 1 << 0,
            Clean = 1 << 1,
            BatchBuild = 1 << 2,
            // meta flags
            Make = unchecked((uint)1 << 31)
        }
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ClearOutputCallback();
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool DllDoQueryStatus(int nCmdID);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllExecCommand(int nCmdID);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool DllInit(DTE pDTE, IVsUIShell pUIShell, IVsOutputWindow pOutputWindow);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool DllUnInit();
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate bool SetFolders([MarshalAs(UnmanagedType.LPStr)] string InstallDir,
                            [MarshalAs(UnmanagedType.LPStr)] string VCProductDir,
                            [MarshalAs(UnmanagedType.LPStr)] string VSProductDir,
                            [MarshalAs(UnmanagedType.LPStr)] string Version);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetVsSolution(IVsSolution pVsSolution);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ShowTaskOutputCallback(int taskId, out bool CancelProcessing);
        /// <summary>
        /// Public form of the native task-output callback, so subscribers can set CancelProcessing,
        /// which is passed back to the library.
        /// </summary>
        public delegate void ShowTaskOutputEventHandler(int taskId, out bool CancelProcessing);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool StartMimBuildDelegate(BuildFlags buildFlags, [MarshalAs(UnmanagedType.LPStr)] string caption, [MarshalAs(UnmanagedType.LPStr)] string buildCommandLine, int buildsystemCodepage, out string buildId, out string exceptionMessage);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void StdProc();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool StopPredictedBuildDelegate(out bool isPredicted);
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool IsBuilding();
        //----------------------------------------------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ResetIdeMonitorDelegate();

        #endregion

        public enum TAddInBuildType
        {
            btSolution,
            btFile,
            btFiles,
            btSolutionExplorerFile,
            btProject,
            btDebug,
        }

        /// <summary>
        /// Raised from ShowTaskOutput when the library reports output for a task.
        /// </summary>
        public event ShowTaskOutputEventHandler ShowTaskOutputHandler;
        /// <summary>
        /// Raised from BuildComplete when the library signals that a build has finished.
        /// </summary>
        public event EventHandler BuildCompleteHandler;


        /// <summary>
        /// Reaches the library as the clear-output callback bound in InitDll.
        /// </summary>
        void ClearPreviousOutput()
        {
            FDTE.ClearPreviousOutput();
        }

        /// <summary>
        /// Must run on the UI thread. The DTE event objects are kept in readonly fields so that the
        /// COM event sources stay referenced while the handlers are attached.
        /// </summary>
        public BuildManager(DTE2 dte, IVsOutputWindow vsOutputWindow)
        {
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            FDTE = dte;
            outputPane = vsOutputWindow;

            uiShell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;

            packageDTEEvents = FDTE.Events.DTEEvents;
            packageDTEEvents.OnBeginShutdown += HandleVisualStudioShutDown;
            packageDTEWindowEvents = FDTE.Events.WindowEvents;
            packageDTEWindowEvents.WindowActivated += OnWindowActivated;
            packageDTESolutionEvents = FDTE.Events.SolutionEvents;
            packageDTESolutionEvents.BeforeClosing += OnBeforeSolutionClosing;

            // Each callback delegate is stored in a readonly field, so it stays reachable for as
            // long as the native library holds its function pointer. A delegate that had been
            // collected would leave the library calling into freed memory.
            showTaskOutputCallbackInstance = ShowTaskOutput;
            buildCompleteCallbackInstance = BuildComplete;
            clearOutputCallbackInstance = ClearPreviousOutput;
        }

        /// <summary>
        /// ResetIdeMonitor is called only once InitDll has completed, because before that the
        /// delegate is null.
        /// </summary>
        private void OnBeforeSolutionClosing()
        {
            if (dllInitialized)
            {
                resetIdeMonitor();
            }

        }

        private void OnWindowActivated(Window GotFocus, Window LostFocus)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnWindowActivated");

            // Undoes one focus change. When a build start showed the output window and it then
            // takes focus from the "RalleBex" window, focus is handed back once and the flag is
            // cleared.
            if (suppressOutputWindowFocusOnce &&
                LostFocus?.Caption == "RalleBex" &&
                FDTE.ToolWindows.OutputWindow.Parent == GotFocus)
            {
                // The flag is cleared before Activate, so the WindowActivated event that Activate
                // raises does not match again.
                suppressOutputWindowFocusOnce = false;
                LostFocus.Activate();
            }
        }

        //----------------------------------------------------------------------
        ~BuildManager()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) this method
            Dispose(false);
        }
        //----------------------------------------------------------------------
        #region IDisposable Support
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) this method
            Dispose(true);
            // The library has already been released, so the finalizer does not need to run
            // Dispose(false).
            GC.SuppressFinalize(this);
        }
        //----------------------------------------------------------------------
        // This code added to correctly implement the disposable pattern.
        void Dispose(bool disposing)
        {
            // FreeLibrary is called only after a successful init. The same path runs from the
            // finalizer with disposing false. A library that loaded but whose Init returned false
            // stays loaded until the next InitDll frees it.
            if(dllInitialized)
            {
                NativeMethods.FreeLibrary(pAddinDll);
                dllInitialized = false;
            }
        }
        #endregion
        //----------------------------------------------------------------------
        public bool IsRallebexing
        {
            get
            {
                // Reports true only when the library is initialized, IsBuilding was resolved and
                // the native side reports a build in progress.
                return dllInitialized && isBuilding != null && isBuilding();
            }
        }
        //----------------------------------------------------------------------
        public void InitDll()
        {
            // Does nothing once an earlier call has succeeded. A version that is too old or
            // unreadable shows a message box and loads nothing. A missing export throws out of
            // GetAddinDelegate and leaves dllInitialized false.
            ThreadHelper.ThrowIfNotOnUIThread("InitDll");

            if (dllInitialized)
            {
                return;
            }

            // The text before the first space is split on dots. For example, "9.6.1 x" gives
            // ["9","6","1"], so major is 9 and minor is 6.
            var IBVersion = IbRegistry.GetStringValue("Builder", "VersionText", "");
            if (IBVersion != "")
            {
                var versionParts = IBVersion.Split(' ')[0].Split('.');
                if (versionParts.Length != 0)
                {
                    try
                    {
                        var major = int.Parse(versionParts[0]);
                        var minor = int.Parse(versionParts[1]);
                        // The major part decides first, and the minor part matters only when the
                        // major equals 9. For example, 9.5 gives 5 < 6 and is refused, while 10.0
                        // is accepted because 10 > 9.
                        if (major < IbMinimalMajorVersion || (major == IbMinimalMajorVersion && minor < IbMinimalMinorVersion))
                        {
                            System.Windows.Forms.MessageBox.Show(UserStrings.IncompatibleVersionFor2022, UserStrings.ExtensionCaption,
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                            return;
                        }
                    }
                    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                    {
                        // Non-numeric version parts, or a version without a minor part, end here,
                        // and nothing is loaded.
                        System.Windows.Forms.MessageBox.Show(UserStrings.VersionWasNotDetected, UserStrings.ExtensionCaption,
                              System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                        return;
                    }
                }
            }
            else
            {
                // An empty or missing VersionText counts as undetected, and nothing is loaded.
                System.Windows.Forms.MessageBox.Show(UserStrings.VersionWasNotDetected, UserStrings.ExtensionCaption,
                  System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            // The library path is this registry folder plus a fixed file name.
            string baseFolder = IbRegistry.GetStringValue("Builder", "Folder", "");
            // A library left loaded by an earlier failed attempt is released before it is loaded
            // again.
            if (this.pAddinDll != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(this.pAddinDll);
            }
            this.pAddinDll = NativeMethods.LoadLibrary(baseFolder + "\\BuildAddInVC17.dll");

            // All exports are resolved before Init is called, so a missing one aborts before any
            // native initialization.
            this.dllExecCommand = this.GetAddinDelegate<DllExecCommand>("ExecCommand");
            this.dllInit = this.GetAddinDelegate<DllInit>("Init");
            this.setFolders = this.GetAddinDelegate<SetFolders>("SetFolders");
            this.setVsSolution = this.GetAddinDelegate<SetVsSolution>("SetVsSolution");
            this.dllUnInit = this.GetAddinDelegate<DllUnInit>("UnInit");
            this.isBuilding = this.GetAddinDelegate<IsBuilding>("IsBuilding");
            this.doQueryStatus = this.GetAddinDelegate<DllDoQueryStatus>("DoQueryStatus");
            this.startMimBuild = this.GetAddinDelegate<StartMimBuildDelegate>("StartMimBuild");
            this.stopBuild = this.GetAddinDelegate<StdProc>("StopBuild");
            this.stopPredictedBuild = this.GetAddinDelegate<StopPredictedBuildDelegate>("StopPredictedBuild");
            this.resetIdeMonitor = this.GetAddinDelegate<ResetIdeMonitorDelegate>("ResetIdeMonitor");
            this.bindCallbacks = this.GetAddinDelegate<BindCallbacksDelegate>("BindCallbacks");

            // Only a true result from Init leads to the folders being set, the callbacks bound and
            // dllInitialized set. On false, the handle stays in pAddinDll so that the next call
            // can free it and load again.
            if (dllInit((DTE)FDTE, uiShell, outputPane))
            {
                string version = FDTE.Version;

                // Each path is read from the machine-wide key named after the DTE version string,
                // with an empty string as the default value.
                string installDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\" + version, "InstallDir", "");
                string vCProductDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\" + version + @"\Setup\VC", "ProductDir", "");
                string vSProductDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\" + version + @"\Setup\VS", "ProductDir", "");
                
                setFolders(installDir, vCProductDir, vSProductDir, version);
                // The callback delegates created in the constructor are handed to the library
                // here. From now on, native code may call BuildComplete, ShowTaskOutput and
                // ClearPreviousOutput.
                bindCallbacks(buildCompleteCallbackInstance, showTaskOutputCallbackInstance, clearOutputCallbackInstance);

                dllInitialized = true;
            }
        }
        //----------------------------------------------------------------------
        public bool StartMimBuild(
                                        BuildFlags buildFlags,
                                        string caption,
                                        string buildCommandLine,
                                        int buildsystemCodepage,
                                        out string buildId,
                                        out string exceptionMessage
                                    )
        {
            ThreadHelper.ThrowIfNotOnUIThread("StartMimBuild");

            // The flag is set only when the DockAutoOpen setting is on and
            // VsUtils.ShowOutputWindowBeforeBuild() returns true. The output window is then
            // activated, and OnWindowActivated later returns focus from it once.
            suppressOutputWindowFocusOnce = AutoOpenIdeMonitor && VsUtils.ShowOutputWindowBeforeBuild();
            if (suppressOutputWindowFocusOnce)
            {
                VsUtils.ActivateOutputWindow();
            }

            // The result and both out strings come straight from the native StartMimBuild.
            return startMimBuild(buildFlags, caption, buildCommandLine, buildsystemCodepage, out buildId, out exceptionMessage);
        }

        public bool StopPredictedBuild(out bool isPredicted)
        {
            // Forwards directly to the native export. The out value is whatever the library
            // reports.
            return stopPredictedBuild(out isPredicted);
        }

        //----------------------------------------------------------------------
        public void StopBuild()
        {
            ThreadHelper.ThrowIfNotOnUIThread("StopBuild");
            // Requires the UI thread and calls the native StopBuild export.
            stopBuild();
        }
        //----------------------------------------------------------------------
        public bool AutoOpenIdeMonitor
        {
            get
            {
                // Read from the registry on each access, with false as the default.
                return IbRegistry.GetBoolValue("AddIn", "DockAutoOpen", false);
            }
        }
        //----------------------------------------------------------------------
        public void HandleVisualStudioShutDown()
        {
            // Only UnInit runs here. The library handle itself is freed in Dispose.
            if (dllInitialized)
            {
                dllUnInit();
            }
        }
        //----------------------------------------------------------------------
        public bool IsSolutionLoaded()
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsSolutionLoaded");

            // A solution counts as loaded when it has at least one project.
            if (FDTE.Solution.Projects.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        //----------------------------------------------------------------------
        public bool IsAnyBuilding()
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsAnyBuilding");

            // True when either the IDE's own build or the native library reports a build in
            // progress.
            if ((FDTE.Solution.SolutionBuild.BuildState == EnvDTE.vsBuildState.vsBuildStateInProgress) ||
                 (dllInitialized && isBuilding != null && isBuilding()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        //----------------------------------------------------------------------
        public bool DoQueryStatus(int CmdId)
        {
            // Returns true while the export is unresolved, so commands report an enabled state
            // before the library has been loaded.
            return doQueryStatus == null || doQueryStatus(CmdId);
        }
        //----------------------------------------------------------------------
        public void HandleCommand(int nCmdId)
        {
            ThreadHelper.ThrowIfNotOnUIThread("HandleCommand");

            try
            {
                // Repeated calls return early once the library is initialized. Any exception from
                // loading, resolving or executing ends in the message box below, with its message
                // appended.
                InitDll();

                // The current IVsSolution is passed again on every command, but only when the
                // solution has projects.
                if (IsSolutionLoaded() && setVsSolution != null)
                {
                    IVsSolution solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
                    setVsSolution(solution);
                }
                dllExecCommand(nCmdId);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(UserStrings.FailedToStartBuild + e.Message, UserStrings.ExtensionCaption,
                  System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }
        //----------------------------------------------------------------------
        private void ShowTaskOutput(int taskId, out bool CancelProcessing)
        {
            // Assigned first so the out value is false when there are no subscribers. With several
            // handlers attached, the last handler's value is the one returned.
            CancelProcessing = false;
            ShowTaskOutputHandler?.Invoke(taskId, out CancelProcessing);
        }
        //----------------------------------------------------------------------
        private void BuildComplete()
        {
            // Sends this manager as the sender, with empty event args.
            BuildCompleteHandler?.Invoke(this, new EventArgs());
        }
        //----------------------------------------------------------------------
        #region helper functions
        private TDelegate GetAddinDelegate<TDelegate>(string functionName = null)
        {
            if (functionName == null)
            {
                functionName = nameof(TDelegate);
            }

            // A zero address means the export is missing, and the exception names the function
            // that could not be resolved.
            IntPtr delegatePtr = NativeMethods.GetProcAddress(this.pAddinDll, functionName);
            if (delegatePtr == IntPtr.Zero)
            {
                throw new Exception($"Unable to resolve {functionName} import");
            }

            // The delegate type's UnmanagedFunctionPointer attribute supplies the StdCall
            // convention for the wrapper.
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(delegatePtr);
        }
        #endregion
        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        #region global
        private readonly DTE2 FDTE = null;
        private readonly IVsUIShell uiShell;
        private readonly IVsOutputWindow outputPane;
        private readonly DTEEvents packageDTEEvents;
        private readonly WindowEvents packageDTEWindowEvents;
        private readonly SolutionEvents packageDTESolutionEvents;
        /// <summary>
        /// Set by StartMimBuild and cleared the first time OnWindowActivated hands focus back.
        /// </summary>
        private bool suppressOutputWindowFocusOnce = false;
        #endregion
        //----------------------------------------------------------------------
        #region lib
        bool dllInitialized = false;
        /// <summary>
        /// The module handle from LoadLibrary. It can be nonzero while dllInitialized is false,
        /// when Init has failed.
        /// </summary>
        IntPtr pAddinDll;


        private DllExecCommand dllExecCommand = null;
        private DllInit dllInit = null;
        private SetFolders setFolders = null;
        private SetVsSolution setVsSolution = null;
        private DllUnInit dllUnInit = null;
        private IsBuilding isBuilding = null;
        private DllDoQueryStatus doQueryStatus = null;
        private StartMimBuildDelegate startMimBuild = null;
        private StdProc stopBuild = null;
        private StopPredictedBuildDelegate stopPredictedBuild = null;
        private BindCallbacksDelegate bindCallbacks = null;
        private ResetIdeMonitorDelegate resetIdeMonitor = null;

        private readonly StdProc buildCompleteCallbackInstance = null;
        private readonly ShowTaskOutputCallback showTaskOutputCallbackInstance = null;
        private readonly ClearOutputCallback clearOutputCallbackInstance = null;
        //----------------------------------------------------------------------

        private static class NativeMethods
        {
            /// <summary>
            /// Win32 loader functions. LoadLibrary and GetProcAddress return zero on failure, which
            /// GetAddinDelegate turns into an exception.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern IntPtr LoadLibrary(string dllToLoad);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(IntPtr hModule);
        }
        #endregion

    }
}

// Plain stand-in for Visual Studio, the host program that loads the extension: it makes one thread
// the IDE's UI thread and offers, through the global and async service providers, only the
// services that the extension and the SDK ask for. What it answers comes from what the extension
// and the user did; each effect on the IDE is reported through Report.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.TableManager;
using Microsoft.VisualStudio.Threading;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;

namespace VisualStudio.StandIn
{
    public sealed partial class Ide : IOleServiceProvider, IAsyncServiceProvider, Microsoft.VisualStudio.Shell.IAsyncServiceProvider
    {
        private readonly Dictionary<Guid, object> services = new Dictionary<Guid, object>();
        private readonly Dictionary<uint, IVsUpdateSolutionEvents> updateSolutionSinks = new Dictionary<uint, IVsUpdateSolutionEvents>();
        private readonly List<object> packages = new List<object>();
        private SynchronizationContext uiContext;
        private uint nextCookie = 1;

        /// <summary>
        /// Receives a line for each thing the extension did to the IDE.
        /// </summary>
        public event Action<string> Report;

        /// <summary>
        /// Runs when a command asks for Tools > Options, with the page's GUID.
        /// </summary>
        public event Action<string> OptionsRequested;

        public List<string> ExecutedCommands { get; } = new List<string>();

        private Ide() { }

        /// <summary>
        /// Starts a thread with a WinForms message loop and makes it Visual Studio's UI thread.
        /// Throws what stopped that thread from starting (such as an X display that does not
        /// answer): the test host's legacy exception policy would let the thread end silently.
        /// </summary>
        public static Ide Start()
        {
            var ide = new Ide();
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var loopWindow = new Control())
                    {
                        loopWindow.CreateControl();
                        ide.SetUp();
                        ready.Set();
                        Application.Run();
                    }
                }
                catch (Exception ex) when (!ready.IsSet)
                {
                    failure = ex;
                    ready.Set();
                }
            }) { IsBackground = true, Name = "Visual Studio UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!ready.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The UI thread did not start within two minutes (DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY") + ").");
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return ide;
        }

        private void SetUp()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            uiContext = SynchronizationContext.Current;
            var joinableTaskContext = new JoinableTaskContext();
            typeof(ThreadHelper).GetMethod("SetUIThread", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            services[typeof(SVsTaskSchedulerService).GUID] = Tasks.SchedulerService(joinableTaskContext, TaskScheduler.FromCurrentSynchronizationContext());
            services[typeof(SVsActivityLog).GUID] = Fake.Of<IVsActivityLog>(("LogEntry", a => 0));
            services[typeof(SAsyncServiceProvider).GUID] = this;
            services[typeof(SDTE).GUID] = CreateDte();
            services[typeof(SVsSolution).GUID] = Fake.Of<IVsSolution>(("GetProperty", GetSolutionProperty));
            services[typeof(SVsSolutionBuildManager).GUID] = Fake.Of<IVsSolutionBuildManager>(
                ("AdviseUpdateSolutionEvents", a => { a[1] = nextCookie; updateSolutionSinks[nextCookie++] = (IVsUpdateSolutionEvents)a[0]; return VSConstants.S_OK; }),
                ("UnadviseUpdateSolutionEvents", a => { updateSolutionSinks.Remove((uint)a[0]); return VSConstants.S_OK; }));
            services[typeof(SComponentModel).GUID] = CreateComponentModel();
            // SVsUIShell is not offered: BuildManager hands it to the engine's native Init, and Mono
            // aborts (marshal-ilgen.c:2780) building the COM callable wrapper of IVsUIShell.
            services[typeof(SVsOutputWindow).GUID] = Fake.Of<IVsOutputWindow>(("GetPane", GetOutputPane));
            // Option pages keep their settings in memory: under Mono every interface without a Guid
            // attribute has the empty GUID, so a sited package answers IComponentChangeService
            // with its menu command service, and DialogPage fails to load stored settings.
            ServiceProvider.CreateFromSetSite(this);
            // Visual Studio has MSBuild loaded, whose internals the extension hooks.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Microsoft.Build.Execution.BuildManager).TypeHandle);
        }

        public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        /// <summary>
        /// Runs the function on the UI thread and returns its result or throws its exception.
        /// </summary>
        public T Invoke<T>(Func<T> function)
        {
            T result = default;
            Exception error = null;
            uiContext.Send(_ => { try { result = function(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>
        /// Creates the package on the UI thread and initializes it as Visual Studio does for an
        /// AsyncPackage; the solution asks it for its user options from then on.
        /// </summary>
        public T LoadPackage<T>() where T : AsyncPackage, new()
        {
            var package = Invoke(() => new T());
            IVsTask initialized = Invoke(() => ((IAsyncLoadablePackageInitialize)package).Initialize(this, null, null));
            if (!initialized.WaitEx(120000, 0))
                throw new TimeoutException("The package's InitializeAsync did not end within two minutes.");
            packages.Add(package);
            return package;
        }

        private void Tell(string text) => Report?.Invoke(text);

        int IOleServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (!services.TryGetValue(guidService, out var service))
                return VSConstants.E_NOINTERFACE;

            ppvObject = Marshal.GetIUnknownForObject(service);
            return VSConstants.S_OK;
        }

        IVsTask IAsyncServiceProvider.QueryServiceAsync(ref Guid guidService)
        {
            services.TryGetValue(guidService, out var service);
            return Tasks.Completed(service);
        }

        Task<object> Microsoft.VisualStudio.Shell.IAsyncServiceProvider.GetServiceAsync(Type serviceType)
        {
            services.TryGetValue(serviceType.GUID, out var service);
            return Task.FromResult(service);
        }

        private IComponentModel CreateComponentModel()
        {
            var container = new CompositionContainer();
            AttributedModelServices.ComposeExportedValue(container, Fake.Of<ITableManagerProvider>(("GetTableManager", a => errorTable)));
            return Fake.Of<IComponentModel>(("get_DefaultCompositionService", a => container));
        }
    }
}

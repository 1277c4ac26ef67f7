using SyleTia.Utilities;
using Serilog;
using System.Diagnostics;
using System.IO;

namespace SyleTia.BuildCommon
{
    internal static class IbActivator
    {
        /// <summary>
        /// Check if Rallebex is activated, and activate it if needed
        /// </summary>
        /// <returns>false if the activation failed, true if the build is enabled (if the activation failed, the build isn't enabled)</returns>
        public static bool IsActivated(bool dteCmd = false)
        {
            if (!IbRegistry.GetBoolValue("Builder", "VsSetup", false))
            {
                // IB_BuildConsole not installed
                return true;
            }

            if (!IsFirstActivation())
            {
                return true;
            }

            // OpenFolder mode, interceptor currently doesn't support that
            if (OptionsProvider.IsOpenfolderMode() && !dteCmd)
            {
                bool? buildAll = OptionsProvider.GetCommandState(Commands.vsBuildSolution);
                bool? rebuildAll = OptionsProvider.GetCommandState(Commands.vsRebuildSolution);
                bool? cleanAll = OptionsProvider.GetCommandState(Commands.vsCleanSolution);

                Log.Debug("OpenFolder mode, command to intercept checked - BuildAll: {BuildAll}, RebuildAll: {Rebuildall}, CleanAll: {CleanAll}", buildAll, rebuildAll, cleanAll);
                // If the command isn't being intercepted, don't set the build flags 
                if (buildAll == false && rebuildAll == false && cleanAll == false)
                {
                    return true;
                }
            }

            Process proc = new Process();

            // With no folder registered this becomes a bare file name, resolved against the
            // current directory.
            string folder = IbRegistry.GetStringValue("Builder", "Folder", "");

            proc.StartInfo.FileName = Path.Combine(folder, "VSIntegrationSetup.exe");
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Normal; // this is how setup was running before this refactoring, keep it as is
            proc.Start();
            // Blocks the caller until setup exits, so the flag re-read below reflects what setup
            // wrote.
            proc.WaitForExit();

            // Success is read from the registry flag, not from the setup's exit code.
            return !IsFirstActivation();
        }

        private static bool IsFirstActivation()
        {
            return IbRegistry.GetBoolValue("Builder", "FirstActivation", false);
        }
    }
}

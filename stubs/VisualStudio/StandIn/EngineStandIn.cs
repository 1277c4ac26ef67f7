// Part of the stand-ins: the installation data of the build engine, which the extension reads from
// the machine registry. It is written into Mono's registry in a folder of the stand-in's own
// (MONO_REGISTRY_PATH), never into the machine's, and points at the engine's add-in stand-in
// that the build puts beside this assembly, with the kernel32 stand-in.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VisualStudio.StandIn
{
    public static class EngineStandIn
    {
        /// <summary>
        /// Keeps the registry in the folder (unless MONO_REGISTRY_PATH already names one) and
        /// writes the engine's "Builder" values: VsSetup, Folder and a supported VersionText.
        /// Activation (FirstActivation) is left as the engine's installer would leave it: unset.
        /// </summary>
        public static void Install(string registryFolder, string versionText = "10.0.1")
        {
            // Loaded once by its path, the kernel32 stand-in is found by its name wherever Mono's
            // mapping sends an assembly's kernel32 imports.
            dlopen(Path.Combine(Path.GetDirectoryName(typeof(EngineStandIn).Assembly.Location), "libkernel32-standin.so"), 2 | 0x100);
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryFolder);
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            SetBuilderValue("VsSetup", 1);
            SetBuilderValue("Folder", Path.GetDirectoryName(typeof(EngineStandIn).Assembly.Location));
            SetBuilderValue("VersionText", versionText);
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int mode);

        public static void SetBuilderValue(string name, object value)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\RalleBex\Builder"))
                key.SetValue(name, value);
        }
    }
}

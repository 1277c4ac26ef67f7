/*
 * Temporarily changes IDE option values and later writes the recorded originals back.
 * RegisterAsync must run first: it stores the DTE, reverts the build-begin properties on every
 * build start, and builds the property list. OverrideProperties records each property's current
 * value before writing its override. RevertOnBuildStart and RevertOnBuildEnd write the recorded
 * values back. A per-property Overridden flag keeps a second override from replacing the saved
 * original and skips properties that are not overridden during a revert.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using SyleTia.Utilities;

namespace SyleTia
{
    internal class VsPropertyOverrideService
    {
        public async Task RegisterAsync(DTE2 dte)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            this.dte = dte;
            // Kept in a field so the COM event source stays referenced while OnBuildBegin is
            // attached.
            buildEvents = dte.Events.BuildEvents;

            buildEvents.OnBuildBegin += delegate (vsBuildScope Scope, vsBuildAction Action)
            {
                RevertOnBuildStart();
            };

            ConstructProperties();
        }

        private void ConstructProperties()
        {
            // The override value is computed at override time: the larger of ProcessorCount × 2.5,
            // rounded, and the registry MSBuildMaxInstances value, which defaults to 16. For
            // example, 8 cores give max(20, 16) = 20, and 4 cores give max(10, 16) = 16.
            overrideProperties = new List<PropertyToOverride>
            {
                new PropertyToOverride( ()=> Math.Max((short)Math.Round(Environment.ProcessorCount * 2.5), (short)IbRegistry.GetIntValue("Builder", "MSBuildMaxInstances", 16)), "Environment", "ProjectsAndSolution", "ConcurrentBuilds", PropertyToOverride.RevertTypes.BuildBegin)
            };
        }


        public void OverrideProperties()
        {
            ThreadHelper.ThrowIfNotOnUIThread("OverrideProperties");
            foreach (var overrideProperty in overrideProperties)
            {
                // Skips properties that are already overridden, so OrigVal keeps the value from
                // before the first override.
                if (overrideProperty.Overridden)
                {
                    continue;
                }

                try
                {
                    // Failures are swallowed and Overridden stays false, so a later call tries
                    // that property again.
                    var prop = dte.Properties[overrideProperty.Category, overrideProperty.Page].Item(overrideProperty.Name);
                    overrideProperty.OrigVal = prop.Value;
                    prop.Value = overrideProperty.OverrideVal;
                    overrideProperty.Overridden = true;
                } catch
                {
                    // ignored
                }
            }
        }

        public void RevertOnBuildStart()
        {
            ThreadHelper.ThrowIfNotOnUIThread("RevertOnBuildStart");
            // Only properties marked BuildBegin are restored here. RevertOnBuildEnd restores the
            // whole list.
            RevertProperties(overrideProperties.Where(x => x.RevertType == PropertyToOverride.RevertTypes.BuildBegin));
        }

        public void RevertOnBuildEnd()
        {
            ThreadHelper.ThrowIfNotOnUIThread("RevertOnBuildEnd");
            RevertProperties(overrideProperties);
        }

        private void RevertProperties(IEnumerable<PropertyToOverride> affectedProperties)
        {
            ThreadHelper.ThrowIfNotOnUIThread("RevertProperties");
            foreach (var prop in affectedProperties)
            {
                if (!prop.Overridden)
                {
                    continue;
                }

                try
                {
                    dte.Properties[prop.Category, prop.Page].Item(prop.Name).Value = prop.OrigVal;
                    // The flag is cleared only after the write succeeds, so a failed restore can
                    // be retried by a later revert.
                    prop.Overridden = false;
                } catch
                {
                    // ignored
                }
            }
        }

        public static VsPropertyOverrideService Instance => instance ?? (instance = new VsPropertyOverrideService());

        private class PropertyToOverride
        {
            public enum RevertTypes
            {
                BuildBegin,
                BuildEnd
            }

            private readonly Func<object> getFunc;

            public PropertyToOverride(Func<object> getFunc, string category, string page, string name, RevertTypes revertType)
            {
                this.getFunc = getFunc;
                Category = category;
                Page = page;
                Name = name;
                RevertType = revertType;
            }

            public bool Overridden { get; set; }
            public object OrigVal { get; set; }
            /// <summary>
            /// Calls the stored function on every read, so the value reflects the registry and
            /// processor count at that moment.
            /// </summary>
            public object OverrideVal => getFunc();
            public string Category { get; private set; }
            public string Page { get; private set; }
            public string Name { get; private set; }
            public RevertTypes RevertType { get; private set; }
        }

        private DTE2 dte;
        private BuildEvents buildEvents;
        private List<PropertyToOverride> overrideProperties;
        private static VsPropertyOverrideService instance;
    }
}

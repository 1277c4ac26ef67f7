/*
 * Backs an options page with one bool property per command and moves those values to and from the
 * page control, keyed by command identifier through a lazily built table of getter and setter
 * delegates. On first activation it sets the control up for open-folder or solution mode, fills
 * its Suo part from OptionsProvider, and then loads the item states. OnOK writes the item states
 * back to the properties and either stores or resets the Suo settings. GetCommandState lets other
 * code read one property by identifier.
 */
using SyleTia.Utilities;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyleTia
{
    [Guid("9A1D78D4-ACDD-402D-B841-D002C06B6CF1")]
    public sealed class GeneralOptionsPage : CustomDialogPage<GeneralOptionsControl>
    {
        /// <summary>
        /// Lets a property be read and written given only the command identifier it is stored
        /// under.
        /// </summary>
        private struct PropertyBinding
        {
            private readonly Func<bool> getter;
            private readonly Action<bool> setter;
            public Func<bool> GetPropertyValue { get { return getter; } }
            public Action<bool> SetPropertyValue { get { return setter; } }
            public PropertyBinding(Func<bool> getter, Action<bool> setter)
            {
                this.getter = getter;
                this.setter = setter;
            }
        }

        public bool BuildSolution { get; set; }
        public bool RebuildSolution { get; set; }
        public bool CleanSolution { get; set; }
        public bool BuildSelection { get; set; }
        public bool RebuildSelection { get; set; }
        public bool CleanSelection { get; set; }
        public bool BatchBuild { get; set; }
        public bool DebugStart { get; set; }
        public bool BuildDocument { get; set; }
        public bool RebuildDocument { get; set; }
        public bool CleanDocument { get; set; }


        /// <summary>
        /// Built on first access because the lambdas capture this, which a field initializer cannot
        /// reference. Its keys are the same eleven identifiers CheckList has captions for.
        /// </summary>
        private IReadOnlyDictionary<string, PropertyBinding> backingPropertyBindings;
        private IReadOnlyDictionary<string, PropertyBinding> propertyBindings =>
        backingPropertyBindings ?? (backingPropertyBindings =
        new Dictionary<string, PropertyBinding>
        {
            { "Build.BuildSolution", new PropertyBinding(() => BuildSolution, v => BuildSolution = v) },
            { "Build.RebuildSolution", new PropertyBinding(() => RebuildSolution, v => RebuildSolution = v) },
            { "Build.CleanSolution", new PropertyBinding(() => CleanSolution, v => CleanSolution = v) },
            { "Build.BuildSelection", new PropertyBinding(() => BuildSelection, v => BuildSelection = v) },
            { "Build.RebuildSelection", new PropertyBinding(() => RebuildSelection, v => RebuildSelection = v) },
            { "Build.CleanSelection", new PropertyBinding(() => CleanSelection, v => CleanSelection = v) },
            { "Build.BatchBuild", new PropertyBinding(() => BatchBuild, v => BatchBuild = v) },
            { "Debug.Start", new PropertyBinding(() => DebugStart, v => DebugStart = v) },
            { "Build.BuildDocument", new PropertyBinding(() => BuildDocument, v => BuildDocument = v) },
            { "Build.RebuildDocument", new PropertyBinding(() => RebuildDocument, v => RebuildDocument = v) },
            { "Build.CleanDocument", new PropertyBinding(() => CleanDocument, v => CleanDocument = v) }
        });

        /// <summary>
        /// Returns null for an identifier with no bound property, otherwise that property's current
        /// value.
        /// </summary>
        public bool? GetCommandState(string command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCommandState));
            return propertyBindings.ContainsKey(command) ? (bool?)propertyBindings[command].GetPropertyValue() : null;
        }

        /// <summary>
        /// Clears every command property to false before the base reset runs.
        /// </summary>
        public override void ResetSettings()
        {
            foreach (var item in propertyBindings)
            {
                item.Value.SetPropertyValue(false);
            }
            base.ResetSettings();
        }

        protected override GeneralOptionsControl CreateControl()
        {
            return new GeneralOptionsControl(this, propertyBindings.Select(i => i.Key), OptionsProvider.Instance.SuoCommandsState.Select(i => i.Command));
        }

        /// <summary>
        /// Runs on each activation. SetBatchBuildEnabled receives true only outside open-folder
        /// mode and only when IsUiExternalIntegration is set.
        /// </summary>
        protected override void OnActivate(System.ComponentModel.CancelEventArgs e)
        {
            base.OnActivate(e);
            control.SetBatchBuildEnabled(!OptionsProvider.IsOpenfolderMode() && OptionsProvider.IsUiExternalIntegration);
        }

        /// <summary>
        /// Mode-specific elements are set first and ItemsState last. In open-folder mode the Suo
        /// controls are disabled and cleared. Otherwise they are enabled only with a loaded
        /// solution, and with none loaded the provider's Suo state is reset before it is read back.
        /// </summary>
        protected override void OnFirstActivate()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnFirstActivate));

            if (OptionsProvider.IsOpenfolderMode())
            {
                control.EnableCmakeControlElements();
                control.IsSuoEnabled = false;
                control.IsSuoChecked = false;
            }
            else
            {
                control.DisableCmakeControlElements();

                control.IsSuoEnabled = OptionsProvider.Instance.IsSolutionLoaded;
                if (!OptionsProvider.Instance.IsSolutionLoaded)
                {
                    OptionsProvider.Instance.ResetSuo();
                }
                // It should be after Instance.IsSuoEnabled!
                control.IsSuoChecked = OptionsProvider.Instance.IsSuo;
                control.SuoCommandsState = OptionsProvider.Instance.SuoCommandsState;
            }

            control.ItemsState = propertyBindings.Select(i => new CommandState(i.Key, i.Value.GetPropertyValue()));
        }

        /// <summary>
        /// Every item state is written to its property, and an identifier with no binding would
        /// make the indexer throw. Suo settings change only when that part is enabled: if checked,
        /// the flag and a new list of the command states are stored; if unchecked, they are reset.
        /// </summary>
        protected override void OnOK()
        {
            foreach (var item in control.ItemsState)
            {
                propertyBindings[item.Command].SetPropertyValue(item.IsHandled);
            }

            if (control.IsSuoEnabled)
            {
                if (control.IsSuoChecked)
                {
                    OptionsProvider.Instance.IsSuo = true;
                    OptionsProvider.Instance.SuoCommandsState = control.SuoCommandsState.ToList();
                }
                else
                {
                    OptionsProvider.Instance.ResetSuo();
                }
            }
        }
    }
}

using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyleTia
{
    /// <summary>
    /// Chooses how build commands reach the engine. On, the IDE's build command is cancelled and
    /// the extension's own command goes to the engine's add-in; off, Visual Studio's own build is
    /// intercepted.
    /// </summary>
    [Guid("2F0C3F54-6E8B-4F36-9C51-7D0B6A3E52C1")]
    public sealed class IntegrationModePage : CustomDialogPage<CheckBox>
    {
        public bool IsExternalIntegration { get; set; }

        /// <summary>
        /// The choice the page shows now, before OK, once its control exists; else the stored one.
        /// </summary>
        public bool IsUiExternalIntegration()
        {
            return IsControlCreated() ? control.Checked : IsExternalIntegration;
        }

        protected override CheckBox CreateControl()
        {
            return new CheckBox
            {
                AutoSize = true,
                Text = "Hand build commands to the RalleBex add-in (external integration)"
            };
        }

        protected override void OnFirstActivate()
        {
            control.Checked = IsExternalIntegration;
        }

        protected override void OnOK()
        {
            IsExternalIntegration = control.Checked;
        }
    }
}

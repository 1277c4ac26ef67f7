using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace SyleTia
{
    /// <summary>
    /// Options page that hosts a custom control created on first use.
    /// </summary>
    public abstract class CustomDialogPage<T> : DialogPage where T : IWin32Window
    {
        /// <summary>
        /// Starts true so the very first OnActivate counts as a first activation.
        /// </summary>
        private bool isClosed = true;

        private T backingControl;

        protected abstract T CreateControl();

        /// <summary>
        /// Called on the first activation after the dialog page was closed.
        /// </summary>
        protected virtual void OnFirstActivate() { }

        /// <summary>
        /// Called when the dialog page changes are applied.
        /// </summary>
        protected virtual void OnOK() { }

        /// <summary>
        /// The dialog's first request for the window creates the control.
        /// </summary>
        protected override IWin32Window Window => control;

        protected override void OnActivate(CancelEventArgs e)
        {
            base.OnActivate(e);

            // OnFirstActivate runs only on the first activation after a close. OnClosed sets the
            // flag again.
            if (!isClosed)
            {
                return;
            }

            isClosed = false;

            OnFirstActivate();
        }

        /// <summary>
        /// Called when the user has clicked OK in the dialog page.
        /// </summary>
        /// <param name="e">A <see cref="PageApplyEventArgs"/> that contains the event data.</param>
        protected override void OnApply(DialogPage.PageApplyEventArgs e)
        {
            // OnOK runs only for Apply, never when the page is cancelled.
            if (e.ApplyBehavior == DialogPage.ApplyKind.Apply)
            {
                OnOK();
            }

            base.OnApply(e);
        }

        /// <summary>
        /// Called when the dialog page is closed.
        /// </summary>
        /// <param name="e">Data sent by the event.</param>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.isClosed = true;
        }

        /// <summary>
        /// Checks for the control without creating it.
        /// </summary>
        protected bool IsControlCreated() => backingControl != null;

        protected T control
        {
            get
            {
                // Created once and reused across close and reopen, since backingControl is never
                // cleared.
                if(backingControl is null)
                {
                    backingControl = CreateControl();
                }
                return backingControl;
            }
        }

    }
}

// Part of the Visual Studio stand-in: the Tools > Options dialog, which drives an option page as
// Visual Studio does (activate, apply on OK, close) around the page's own window.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace VisualStudio.StandIn
{
    public static class OptionsDialog
    {
        private const BindingFlags Protected = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// The page type that the package registers under that GUID.
        /// </summary>
        public static Type PageType(Package package, string pageGuid)
        {
            return package.GetType().GetCustomAttributes<ProvideOptionPageAttribute>()
                .Select(a => a.PageType).First(t => t.GUID == new Guid(pageGuid));
        }

        /// <summary>
        /// Activates the page and returns its window, as the dialog shows it.
        /// </summary>
        public static Control Open(DialogPage page)
        {
            Call(page, "OnActivate", new CancelEventArgs());
            return (Control)typeof(DialogPage).GetProperty("Window", Protected).GetValue(page);
        }

        public static void Apply(DialogPage page)
        {
            // The arguments' type is protected; its default ApplyBehavior is Apply.
            Call(page, "OnApply", Activator.CreateInstance(typeof(DialogPage).GetNestedType("PageApplyEventArgs", BindingFlags.NonPublic)));
        }

        public static void Close(DialogPage page)
        {
            Call(page, "OnClosed", EventArgs.Empty);
        }

        /// <summary>
        /// Shows the package's page in a modal dialog with OK and Cancel; returns whether OK
        /// applied it.
        /// </summary>
        public static bool Show(Package package, Type pageType)
        {
            var page = (DialogPage)package.GetDialogPage(pageType);
            var control = Open(page);
            using (var form = new Form { Text = "Options - " + pageType.Name, Width = 480, Height = 480 })
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                control.Dock = DockStyle.Fill;
                form.Controls.AddRange(new Control[] { control, cancel, ok });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                bool applied = form.ShowDialog() == DialogResult.OK;
                if (applied)
                    Apply(page);
                form.Controls.Remove(control);
                Close(page);
                return applied;
            }
        }

        private static void Call(DialogPage page, string method, object argument)
        {
            typeof(DialogPage).GetMethod(method, Protected).Invoke(page, new[] { argument });
        }
    }
}

using System;
using System.Windows.Forms;

namespace TubeForms
{
    internal static class FormHelper
    {
        /// <summary>
        /// A button that runs the action, added to the panel.
        /// </summary>
        internal static Button AddButton(Control aPanel, string aText, Action aAction)
        {
            var button = new Button { Text = aText, AutoSize = true };
            button.Click += (sender, e) => aAction();
            aPanel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// A row of buttons at the bottom of the form.
        /// </summary>
        internal static FlowLayoutPanel AddButtonRow(Control aForm)
        {
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            aForm.Controls.Add(buttons);
            return buttons;
        }

        /// <summary>
        /// Closing by the user hides the form, so it can be shown again.
        /// </summary>
        internal static void HideWhenClosed(Form aForm)
        {
            aForm.FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    aForm.Hide();
                }
            };
        }

        /// <summary>
        /// The action runs every aInterval_ms from when the form is shown until it is closed.
        /// </summary>
        internal static Timer RunWhileShown(Form aForm, int aInterval_ms, Action aAction)
        {
            var timer = new Timer { Interval = aInterval_ms };
            timer.Tick += (sender, e) => aAction();
            aForm.Shown += (sender, e) => timer.Start();
            aForm.FormClosed += (sender, e) => timer.Dispose();
            return timer;
        }
    }
}

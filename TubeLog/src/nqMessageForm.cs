using System.Drawing;
using System.Windows.Forms;

namespace TubeLog
{
    /// <summary>
    /// The message windows of this library as forms, so a caller's window manager can show them
    /// modal like its other windows.
    /// </summary>
    internal static class nqMessageForm
    {
        /// <summary>The text and one button per answer; a button closes the form with its answer.</summary>
        internal static Form Create(string text, string caption, params DialogResult[] answers)
        {
            Form form = new Form
            {
                Text = caption,
                ControlBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            panel.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(20), MaximumSize = new Size(500, 0) });
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            foreach (DialogResult answer in answers)
                buttons.Controls.Add(new Button { Text = answer.ToString(), DialogResult = answer });
            panel.Controls.Add(buttons);
            form.Controls.Add(panel);
            return form;
        }

        internal static DialogResult[] Answers(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default: return new[] { DialogResult.OK };
            }
        }

        /// <summary>Through aShowModal where the program set one, else as a plain message box.</summary>
        internal static DialogResult Show(System.Func<Form, DialogResult> aShowModal, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (aShowModal == null)
                return MessageBox.Show(text, caption, buttons, icon);
            using (Form form = Create(text, caption, Answers(buttons)))
                return aShowModal(form);
        }
    }
}

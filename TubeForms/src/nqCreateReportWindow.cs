/*
 * Asks for a job name and roll number for a report. Clicking either field opens an on-screen
 * keyboard whose answer replaces the field's text. OK calls the OK handler with the owner and this
 * window, but only when the roll text is a whole number. Cancel calls the Cancel handler. The
 * handlers then read JobNameForReport, RollNumber and HistoryVersion.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// Asks whether to make a report of a roll, under which job name and roll number. The owner
    /// is disabled while it is shown; OK and Cancel hand the answer to the handlers.
    /// </summary>
    public class nqCreateReportWindow : Form
    {
        private readonly TextBox textBoxJobName = new TextBox { Width = 200 };
        private readonly TextBox textBoxRollNumber = new TextBox { Width = 80 };

        public FormAction OK;
        public FormAction Cancel;

        /// <summary>
        /// aHistoryVersion: which of the roll histories the report is made of (nqRollHistoryVersion).
        /// </summary>
        public nqCreateReportWindow(int aRollNumber, string aJobName, int aHistoryVersion)
        {
            HistoryVersion = aHistoryVersion;
            Text = "Create report";
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 130);
            textBoxJobName.Text = aJobName;
            textBoxRollNumber.Text = aRollNumber.ToString();
            // A cancelled keyboard gives null, so the field keeps its old text.
            textBoxJobName.Click += (sender, e) => textBoxJobName.Text = nqTextKeyboard.GetStringFromTextKeyboard(textBoxJobName.Text, "Job") ?? textBoxJobName.Text;
            // Negative numbers are not allowed here, because GetIntFromNumericalKeyboard's
            // aAllowNegative defaults to false.
            textBoxRollNumber.Click += (sender, e) => textBoxRollNumber.Text = nqNumKeyboard.GetIntFromNumericalKeyboard(textBoxRollNumber.Text)?.ToString() ?? textBoxRollNumber.Text;
            // With two columns, the controls fill the table row by row: each label sits beside its
            // field, and OK sits beside Cancel.
            var table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
            table.Controls.Add(new Label { Text = "Job", AutoSize = true });
            table.Controls.Add(textBoxJobName);
            table.Controls.Add(new Label { Text = "Roll", AutoSize = true });
            table.Controls.Add(textBoxRollNumber);
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };
            // Checking the parse first means RollNumber's int.Parse cannot throw inside the OK
            // handler.
            ok.Click += (sender, e) => { if (int.TryParse(textBoxRollNumber.Text, out int roll)) OK?.Invoke(Owner, this); };
            cancel.Click += (sender, e) => Cancel?.Invoke(Owner, this);
            table.Controls.Add(ok);
            table.Controls.Add(cancel);
            Controls.Add(table);
        }

        public int HistoryVersion { get; }

        public string JobNameForReport
        {
            get { return textBoxJobName.Text; }
        }

        public int RollNumber
        {
            // Throws when the text is not a whole number.
            get { return int.Parse(textBoxRollNumber.Text); }
        }

        protected override void OnShown(EventArgs e)
        {
            // Owner is null when the window is shown without one.
            if (Owner != null)
                Owner.Enabled = false;
            base.OnShown(e);
        }
    }
}

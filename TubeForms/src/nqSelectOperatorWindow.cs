/*
 * Lets the user type an operator name or pick one of GD.SystemSettings.RecentOperators, with the
 * newest preselected. OK with a non-blank name moves that name to the front of the list, trims the
 * list, saves the settings and raises OK. Cancel raises Cancel. Neither button closes the window
 * here; both handlers get the owner and this window.
 */
using System.Drawing;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Asks who makes the report: a name typed or one of the operators before (the last first,
    /// kept in the system settings). OK hands the report dialog (the owner) to the handler.
    /// </summary>
    public class nqSelectOperatorWindow : Form
    {
        private const int RecentOperatorsKept = 10;

        private readonly ComboBox comboBoxOperator = new ComboBox { Width = 220 };

        public FormAction2 OK;
        public FormAction Cancel;

        public nqSelectOperatorWindow()
        {
            Text = "Operator";
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 100);
            comboBoxOperator.Items.AddRange(GD.SystemSettings.RecentOperators.ToArray());
            if (comboBoxOperator.Items.Count > 0)
                comboBoxOperator.SelectedIndex = 0;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };
            ok.Click += (sender, e) => Accept();
            cancel.Click += (sender, e) => Cancel?.Invoke(Owner, this);
            panel.Controls.AddRange(new Control[] { comboBoxOperator, ok, cancel });
            Controls.Add(panel);
        }

        private string Operator
        {
            get { return comboBoxOperator.Text.Trim(); }
        }

        private void Accept()
        {
            // A blank or all-space entry makes OK do nothing, so the dialog stays open.
            if (Operator.Length == 0)
                return;
            var recent = GD.SystemSettings.RecentOperators;
            // Removing first keeps each name in the list once: choosing B from [A, C, B] gives [B,
            // A, C].
            recent.Remove(Operator);
            recent.Insert(0, Operator);
            // With eleven names after the insert, RemoveRange(10, 1) drops the oldest.
            if (recent.Count > RecentOperatorsKept)
                recent.RemoveRange(RecentOperatorsKept, recent.Count - RecentOperatorsKept);
            GD.SaveSettings();
            // The owner is passed as null when it isn't an nqCreateReportWindow.
            OK?.Invoke(Owner as nqCreateReportWindow, this);
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeResources;
using TubeRollHistory;

namespace TubeForms
{
    /// <summary>
    /// The counters of the roll in production (repeats and labels: total, defective, good),
    /// kept up to date while the window is open. Reset ends the roll (Finish roll, shown in
    /// production, also leaves production) through ResetEvent; the window closes unless a
    /// report of the roll was offered, which it then owns. Report asks for a report of the roll
    /// so far.
    /// </summary>
    public class nqTotalCountWindow : Form
    {
        private readonly Label labelCounters = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 12) };
        private readonly Button buttonFinishRoll;

        /// <summary>
        /// Ends the roll; the argument asks to change the production state too. The answer: a
        /// report of the roll was offered.
        /// </summary>
        public event Func<bool, bool> ResetEvent;
        public event Action CreateAndShowPdfReportEvent;

        public nqTotalCountWindow()
        {
            Text = UserMessages.TOTAL_REPEATS;
            ClientSize = new Size(380, 240);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(labelCounters);
            FlowLayoutPanel buttons = FormHelper.AddButtonRow(this);
            FormHelper.AddButton(buttons, "Reset", () => Reset(false));
            buttonFinishRoll = FormHelper.AddButton(buttons, "Finish roll", () => Reset(true));
            FormHelper.AddButton(buttons, "Report", () => CreateAndShowPdfReportEvent?.Invoke());
            FormHelper.AddButton(buttons, "Close", Close);
            setProdutionState(GD.Production.State.IsInProduction);
            FormHelper.RunWhileShown(this, 1000, RefreshCounters);
            RefreshCounters();
        }

        public void setProdutionState(bool aInProduction)
        {
            buttonFinishRoll.Visible = aInProduction;
        }

        protected void Reset(bool aChangeProductionState)
        {
            bool reportOffered = ResetEvent != null && ResetEvent(aChangeProductionState);
            if (reportOffered)
                RefreshCounters();
            else
                Close();
        }

        private void RefreshCounters()
        {
            PdfRollDefectHistory history = GD.Production.ActiveRollDefectHistory;
            bool inspectionOffIsBad = GD.Settings.CountLabelsAsBadWhenInspectionIsOff;
            labelCounters.Text = string.Format("{0}: {1}\n{2}: {3}\n{4}: {5}\n\n{6}: {7}\n{8}: {9}\n{10}: {11}",
                UserMessages.TOTAL_REPEATS, GD.RepeatCounterToText(history.RepeatCounterTotal),
                UserMessages.DEFECTIVE_REPEATS, GD.RepeatCounterToText(history.GetDefectiveRepeatCounterTotal(inspectionOffIsBad)),
                UserMessages.GOOD_REPEATS, GD.RepeatCounterToText(history.GetGoodRepeatCounterTotal(inspectionOffIsBad)),
                UserMessages.TOTAL_LABELS, history.LabelCounterTotal,
                UserMessages.DEFECTIVE_LABELS, history.GetDefectiveLabelCounterTotal(inspectionOffIsBad),
                UserMessages.GOOD_LABELS, history.GetGoodLabelCounterTotal(inspectionOffIsBad));
        }
    }
}

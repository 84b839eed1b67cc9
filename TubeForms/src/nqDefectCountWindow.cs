/*
 * Shows each lane's label total, defective count and good count for the roll in production. The
 * list is rebuilt in the constructor and then once a second while the window is shown. The setting
 * on counting labels as bad when inspection is off is read on each refresh and passed to both the
 * defective and good counts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeResources;
using TubeRollHistory;

namespace TubeForms
{
    /// <summary>
    /// The labels of each lane of the roll in production: total, defective and good, kept up to
    /// date while the window is open.
    /// </summary>
    public class nqDefectCountWindow : Form
    {
        private readonly ListView listView = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };

        public nqDefectCountWindow()
        {
            Text = UserMessages.DEFECTIVE_LABELS;
            ClientSize = new Size(420, 400);
            StartPosition = FormStartPosition.CenterScreen;
            foreach (string column in new[] { "Lane", UserMessages.TOTAL_LABELS, UserMessages.DEFECTIVE_LABELS, UserMessages.GOOD_LABELS })
                listView.Columns.Add(column, 100);
            Controls.Add(listView);
            FormHelper.RunWhileShown(this, 1000, RefreshCounters);
            RefreshCounters();
        }

        private void RefreshCounters()
        {
            // The roll history and settings are read anew on each refresh, so a changed roll or
            // lane count shows on the next tick.
            PdfRollDefectHistory history = GD.Production.ActiveRollDefectHistory;
            bool inspectionOffIsBad = GD.Settings.CountLabelsAsBadWhenInspectionIsOff;
            listView.BeginUpdate();
            listView.Items.Clear();
            // Lanes are zero-based in the history but shown from 1, so lane 0 appears as "1".
            for (int lane = 0; lane < GD.Settings.NumberOfLanes; lane++)
                listView.Items.Add(new ListViewItem(new[] { (lane + 1).ToString(), history.GetLabelCounterOfLane(lane).ToString(),
                    history.GetDefectiveLabelCounterOfLane(lane, inspectionOffIsBad).ToString(), history.GetGoodLabelCounterOfLane(lane, inspectionOffIsBad).ToString() }));
            listView.EndUpdate();
        }
    }
}

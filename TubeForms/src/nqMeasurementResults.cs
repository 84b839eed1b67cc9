using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The distance measurement's results: how many repeats had a measurement defect, and the
    /// results of each zone of a repeat picked on the roll map (Offline). HideDefects hides the
    /// zone results. A small window without frame at the given place.
    /// </summary>
    public class nqMeasurementResults : Form
    {
        private readonly Label labelCount = new Label { Dock = DockStyle.Top, Height = 20 };
        private readonly ListView listView = new ListView { View = View.Details, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.None };
        private int measurementDefectCount;
        private bool offline;
        private int offlineRepeat = -1;

        public nqMeasurementResults(int aLeft, int aTop, int aHeight)
        {
            Text = "Measurement";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Bounds = new Rectangle(aLeft, aTop, 260, Math.Max(aHeight, 64));
            listView.Columns.Add("Zone", 50);
            listView.Columns.Add("Result", 100);
            listView.Columns.Add("Error", 60);
            Controls.Add(listView);
            Controls.Add(labelCount);
            ShowCount();
        }

        public int MeasurementDefectCount
        {
            get { return measurementDefectCount; }
            set
            {
                measurementDefectCount = value;
                if (InvokeRequired)
                    BeginInvoke(new Action(ShowCount));
                else
                    ShowCount();
            }
        }

        /// <summary>
        /// The zone results are those of a repeat picked on the roll map, not of the running
        /// measurement.
        /// </summary>
        public bool Offline
        {
            get { return offline; }
            set
            {
                offline = value;
                if (!value)
                    listView.Items.Clear();
                ShowCount();
            }
        }

        public bool HideDefects
        {
            get { return !listView.Visible; }
            set { listView.Visible = !value; }
        }

        /// <summary>
        /// Shown over the main window.
        /// </summary>
        public void Enable(Form aOwner)
        {
            Owner = aOwner;
            Show();
        }

        public void Disable()
        {
            Hide();
        }

        /// <summary>
        /// A new roll: no defects counted, no zone results.
        /// </summary>
        public void Reset()
        {
            Offline = false;
            MeasurementDefectCount = 0;
        }

        /// <summary>
        /// The result of one zone of the picked repeat (its index in the roll's history).
        /// </summary>
        public void SetOfflineResultEntry(int aZone, int aErrorCode, double aResult_mm, int aRepeat)
        {
            if (aRepeat != offlineRepeat)
                listView.Items.Clear();
            offlineRepeat = aRepeat;
            while (listView.Items.Count <= aZone)
                listView.Items.Add(new ListViewItem(new[] { (listView.Items.Count + 1).ToString(), "", "" }));
            ListViewItem item = listView.Items[aZone];
            item.SubItems[1].Text = double.IsNaN(aResult_mm) ? "-" : aResult_mm.ToString("0.00", CultureInfo.CurrentCulture) + " mm";
            item.SubItems[2].Text = aErrorCode == 0 ? "" : aErrorCode.ToString();
            item.ForeColor = aErrorCode == 0 ? Color.Black : Color.Red;
        }

        private void ShowCount()
        {
            labelCount.Text = string.Format("Measurement defects: {0}{1}", measurementDefectCount, offline ? string.Format("  (repeat {0})", offlineRepeat + 1) : "");
        }
    }
}

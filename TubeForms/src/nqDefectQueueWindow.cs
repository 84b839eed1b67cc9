using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TubeBase.SystemQueues;

namespace TubeForms
{
    /// <summary>
    /// A defect of the queue was picked: where it was found and the lines and registration to
    /// show it again.
    /// </summary>
    public delegate void PositionSelectedHandler(long aValue, long aDatalinePrev, int aRegXPrev, long aDataline, int aRegX, int aRegY,
        double aRegQuality, int aRepeatID, bool aIsSkippable);

    /// <summary>
    /// The defects of the defect queue with their distance behind the camera; picking one shows
    /// it again (EvtPositionSelected), Clear empties the queue and asks the main window to empty
    /// its signal queues too. Closing hides the window.
    /// </summary>
    public class nqDefectQueueWindow : Form
    {
        private readonly nqErrorQueue queue;
        private readonly ListBox listBox = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 11) };
        private nqErrorEntry[] entries = new nqErrorEntry[0];

        public event PositionSelectedHandler EvtPositionSelected;
        public event EventHandler ClearDefectAndRewinderControlQueuesEvent;

        public nqDefectQueueWindow(nqErrorQueue aQueue)
        {
            queue = aQueue;
            Text = "Defect queue";
            ClientSize = new Size(360, 400);
            StartPosition = FormStartPosition.CenterScreen;
            listBox.DoubleClick += (sender, e) => SelectPosition();
            Controls.Add(listBox);
            FlowLayoutPanel buttons = FormHelper.AddButtonRow(this);
            FormHelper.AddButton(buttons, "Show", SelectPosition);
            FormHelper.AddButton(buttons, "Clear", Clear);
            FormHelper.HideWhenClosed(this);
        }

        /// <summary>
        /// Shows the queue as seen from the camera position (defects too far behind it are
        /// dropped).
        /// </summary>
        public void ShowQueue(long aCurrentCameraPosition)
        {
            queue.EnsureMaxDistance(aCurrentCameraPosition);
            entries = queue.ToArray();
            listBox.Items.Clear();
            foreach (nqErrorEntry entry in entries)
                listBox.Items.Add(string.Format("Repeat {0,6}  {1,9} lines{2}", entry.RepeatID, aCurrentCameraPosition - entry.value, entry.IsSkippable ? "  (skippable)" : ""));
            Show();
        }

        private void SelectPosition()
        {
            if (listBox.SelectedIndex < 0)
                return;
            nqErrorEntry e = entries[listBox.SelectedIndex];
            EvtPositionSelected?.Invoke(e.value, e.datalinePrev, e.RegXPrev, e.dataline, e.RegX, e.RegY, e.RegQuality, e.RepeatID, e.IsSkippable);
        }

        private void Clear()
        {
            queue.Clear();
            entries = new nqErrorEntry[0];
            listBox.Items.Clear();
            ClearDefectAndRewinderControlQueuesEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}

using System;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The debug output of the settings window: a log of what was pressed and found, and the
    /// timing values the data processing reports from its own thread.
    /// </summary>
    public class nqUCDebug : UserControl
    {
        public readonly TextBox tbxBestMatch = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Label labelValues = new Label { Dock = DockStyle.Top, Height = 80 };
        private int eventTimeSpan_ms;
        private int inspectionsPerEvent;
        private long lineTop;
        private long lineHeight;
        private long lineLag;
        private bool shadowBuffer;

        public nqUCDebug()
        {
            Controls.Add(tbxBestMatch);
            Controls.Add(labelValues);
        }

        public void DebugEventTimeSpan(int aTimeSpan_ms)
        {
            eventTimeSpan_ms = aTimeSpan_ms;
            ShowValues();
        }

        public void DebugInspPerEvent(int aInspections)
        {
            inspectionsPerEvent = aInspections;
            ShowValues();
        }

        public void DebugLineDiff(long aTopLine, long aHeight)
        {
            lineTop = aTopLine;
            lineHeight = aHeight;
            ShowValues();
        }

        public void DebugAPDiff(long aLineLag)
        {
            lineLag = aLineLag;
            ShowValues();
        }

        /// <summary>
        /// The new min-max images were made into the shadow buffer.
        /// </summary>
        public void DebugShadowEvent(bool aShadowBuffer)
        {
            shadowBuffer = aShadowBuffer;
            ShowValues();
        }

        /// <summary>
        /// Called from the processing threads: the text is set on the control's thread.
        /// </summary>
        private void ShowValues()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ShowValues));
                return;
            }
            labelValues.Text = string.Format("Time between repeats: {0} ms\nRepeats processed: {1}\nRing buffer top line: {2} of {3}\nLine lag: {4}\nMin-max in shadow buffer: {5}",
                eventTimeSpan_ms, inspectionsPerEvent, lineTop, lineHeight, lineLag, shadowBuffer);
        }
    }
}

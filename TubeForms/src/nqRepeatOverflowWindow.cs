using System;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Shown when the roll has as many repeats as a roll may have: its counters, and the roll is
    /// reset by itself after the given seconds unless the operator does it first. The main window
    /// knows it by its name when it closes.
    /// </summary>
    public class nqRepeatOverflowWindow : nqTotalCountWindow
    {
        private readonly Label labelMessage = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly Timer countdownTimer;
        private int secondsLeft;

        public nqRepeatOverflowWindow(int aAutoResetSeconds)
        {
            Name = "RepeatOverflowWindow";
            Text = "Repeat overflow";
            secondsLeft = aAutoResetSeconds;
            Controls.Add(labelMessage);
            countdownTimer = FormHelper.RunWhileShown(this, 1000, CountDown);
            ShowMessage();
        }

        private void CountDown()
        {
            secondsLeft--;
            ShowMessage();
            if (secondsLeft <= 0)
            {
                countdownTimer.Stop();
                Reset(false);
            }
        }

        private void ShowMessage()
        {
            labelMessage.Text = string.Format("The roll has reached the most repeats a roll may have ({0}).\nIt is reset in {1} s.",
                GD.SystemSettings.MaximumNumberOfRepeatsPerRoll, Math.Max(0, secondsLeft));
        }
    }
}

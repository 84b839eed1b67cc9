/*
 * A modal notice that subscribes to the traversing camera's calibration-complete event when built
 * and closes itself when the event fires. It unsubscribes again once closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Shown while the traversing camera's sync LEDs are calibrated at start-up; it closes when
    /// the calibration is complete.
    /// </summary>
    public class nqLedStartupCalibrationWindow : Form
    {
        public nqLedStartupCalibrationWindow()
        {
            Text = "LED calibration";
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 80);
            Controls.Add(new Label { Text = "The sync LEDs of the traversing camera are calibrated...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            GD.SystemProvider.TraversingCamera.SyncLedsCalibrationCompleteEvent += OnCalibrationComplete;
        }

        private void OnCalibrationComplete()
        {
            // The event may arrive on a thread other than the UI thread, so Close is queued to the
            // form's thread with BeginInvoke.
            if (InvokeRequired)
                BeginInvoke(new Action(Close));
            else
                Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing keeps the camera from calling, or holding on to, a form that has
            // already closed.
            GD.SystemProvider.TraversingCamera.SyncLedsCalibrationCompleteEvent -= OnCalibrationComplete;
            base.OnFormClosed(e);
        }
    }
}

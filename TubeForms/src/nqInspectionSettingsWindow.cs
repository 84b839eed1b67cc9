using System.Drawing;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// The operator's inspection settings: how far colour and brightness may differ from the
    /// reference, and the least defect size of each kind of zone. Closing hides the window (it
    /// is shown again) and saves what was changed.
    /// </summary>
    public class nqInspectionSettingsWindow : Form
    {
        private readonly nqFieldPanel fields = new nqFieldPanel();
        private bool changed;

        public nqInspectionSettingsWindow()
        {
            Text = "Inspection settings";
            ClientSize = new Size(420, 600);
            StartPosition = FormStartPosition.CenterScreen;
            fields.Add(() => GD.Settings.LightInspectionSetting, "LightToleranceRed", "LightToleranceGreen", "LightToleranceBlue");
            fields.Add(() => GD.Settings.ColorInspectionSetting, "ColorToleranceRed", "ColorToleranceGreen", "ColorToleranceBlue");
            string[] sizes = { "MinWidth", "MinHeight", "SplashLength", "SplashLengthX", "MinDensityInPercent", "CoupledFiltering" };
            fields.Add(() => GD.Settings.HRDefectInspectionSetting, sizes);
            fields.Add(() => GD.Settings.HRSecondaryDefectInspectionSetting, sizes);
            fields.Add(() => GD.Settings.HRMatrixDefectInspectionSetting, sizes);
            fields.ValueChanged += name => changed = true;
            Controls.Add(fields);
        }

        /// <summary>
        /// Shows the settings of GD anew each time (a job may have been loaded).
        /// </summary>
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            if (Visible)
                fields.Reload();
            base.OnVisibleChanged(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            if (changed)
            {
                GD.SaveSettings();
                changed = false;
            }
            base.OnFormClosing(e);
        }
    }
}

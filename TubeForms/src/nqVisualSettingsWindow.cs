using System.Drawing;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// How the live and defect images are shown: sharpening, the reference image under the
    /// defects, the blinking of defects. What was changed is saved when the window closes.
    /// </summary>
    public class nqVisualSettingsWindow : Form
    {
        private readonly nqFieldPanel fields = new nqFieldPanel();
        private bool changed;

        public nqVisualSettingsWindow()
        {
            Text = "Visual settings";
            ClientSize = new Size(420, 260);
            StartPosition = FormStartPosition.CenterScreen;
            fields.Add(() => GD.Settings.SharpenVisualSetting, "Width", "Amount");
            fields.Add(() => GD.Settings, "LRDefectWindowReferenceImageOpacityInPercent", "DefectBlinkingOnTime", "DefectBlinkingOffTime");
            fields.Add(() => GD.SystemSettings.TraversingCameraConfiguration.UserInterface, "ProcessingAreaTransparencyPercentage");
            fields.ValueChanged += name => changed = true;
            Controls.Add(fields);
        }

        /// <summary>
        /// Shows GD's values again.
        /// </summary>
        public void Reload()
        {
            fields.Reload();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (changed)
                GD.SaveSettings();
            base.OnFormClosed(e);
        }
    }
}

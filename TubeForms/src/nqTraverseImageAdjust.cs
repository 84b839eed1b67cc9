using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeContracts.Configuration;

namespace TubeForms
{
    /// <summary>
    /// Adjusts the traversing camera's image: the zoom of its live window (OnTraversingCameraZoomChanged
    /// tells the owner), the turn of the image (OnToggleRotation; label_RotationDegrees shows it),
    /// and the zoom panel, whose rectangle the owner's detail view takes as the zoomed area.
    /// The zoom panel is WPF: it is made (in a WinForms host) only when asked for, so the window
    /// holds no WPF type until then.
    /// </summary>
    public class nqTraverseImageAdjust : Form
    {
        private const double ViewZoomStep = 1.25;
        private const int ZoomPanelExtent = 240;

        public readonly Label label_RotationDegrees = new Label { AutoSize = true };
        private readonly Label labelZoom = new Label { AutoSize = true };
        private readonly Panel zoomPanelHost = new Panel { Size = new Size(ZoomPanelExtent, ZoomPanelExtent) };
        private object zoomPanel;

        public Action OnTraversingCameraZoomChanged { get; set; }

        public Action OnToggleRotation { get; set; }

        public ITraversingCameraConfiguration TraverseSettings { get; set; }

        public nqTraverseImageAdjust()
        {
            Text = "Adjust traversing camera image";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            FormHelper.AddButton(buttons, "View +", () => ChangeViewZoom(ViewZoomStep));
            FormHelper.AddButton(buttons, "View -", () => ChangeViewZoom(1 / ViewZoomStep));
            FormHelper.AddButton(buttons, "Rotate", () => OnToggleRotation?.Invoke());
            panel.Controls.AddRange(new Control[] { buttons, label_RotationDegrees, labelZoom, zoomPanelHost });
            Controls.Add(panel);
            FormHelper.HideWhenClosed(this);
            ClientSize = new Size(ZoomPanelExtent + 20, ZoomPanelExtent + 110);
        }

        /// <summary>
        /// The zoom panel (WPF), made on first use.
        /// </summary>
        public ImageUI.WpfControls.ZoomPanel ZoomPanel
        {
            get
            {
                if (zoomPanel == null)
                {
                    var panel = new ImageUI.WpfControls.ZoomPanel { ZoomStep = ViewZoomStep, MaximumZoomFactor = 8, MaximumControlExtent = ZoomPanelExtent };
                    zoomPanelHost.Controls.Add(new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = panel });
                    zoomPanel = panel;
                }
                return (ImageUI.WpfControls.ZoomPanel)zoomPanel;
            }
        }

        /// <summary>
        /// The zoom panel shows the zoomed area of the settings.
        /// </summary>
        public void Initialize()
        {
            double aspectRatio = TraverseSettings.TraversingCameraImageHeight > 0
                ? TraverseSettings.TraversingCameraImageWidth / (double)TraverseSettings.TraversingCameraImageHeight : 1;
            double zoom = Math.Max(1, TraverseSettings.AoiZoomFactor);
            ZoomPanel.AspectRatio = aspectRatio;
            ZoomPanel.SetRectangle(zoom, new System.Windows.Point(
                Math.Max(0, TraverseSettings.AoiZoomLeft / Math.Max(1, TraverseSettings.TraversingCameraImageWidth) - 0.5 / zoom),
                Math.Max(0, TraverseSettings.AoiZoomTop / Math.Max(1, TraverseSettings.TraversingCameraImageHeight) - 0.5 / zoom)), aspectRatio);
            UpdateControls();
        }

        public void UpdateControls()
        {
            labelZoom.Text = string.Format("View zoom: {0:0.00}   Area zoom: {1:0.00}", GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom,
                TraverseSettings == null ? 0 : TraverseSettings.AoiZoomFactor);
        }

        private void ChangeViewZoom(double aFactor)
        {
            GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *= aFactor;
            UpdateControls();
            OnTraversingCameraZoomChanged?.Invoke();
        }
    }
}

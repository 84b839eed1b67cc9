/*
 * Event handlers for the main form: one brings a counter window to the front, one opens a zoom
 * tool on half of the cropped reference image, one hides the per-lane list when something else is
 * clicked, and one disposes the designer components.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

using TubeBase;
using TubeBase.ImageProcessing;
using TubeContracts;
using TubeControls;
using TubeStorage;
using TubeWpfControls.Workflow;
using DomainObjects;


namespace TubeScan
{
    public partial class TubeScanMain
    {
        private void button_WorkflowLabels_Click(object sender, EventArgs e)
        {
            // With no window created, the click does nothing.
            if (orderNetCounterWindow == null)
                return;

            orderNetCounterWindow.Show();
            orderNetCounterWindow.Topmost = true;
        }

        private void panel_RegistrationSampleZone_MouseClick(object sender, MouseEventArgs e)
        {

            // The flag suppresses exactly one click; it is cleared so the next click opens the
            // zoom tool.
            if (prohibitRegistrationZoneZoomWindow)
            {
                prohibitRegistrationZoneZoomWindow = false;
                return;
            }

            int yoffset = croppedReferenceImage.Bitmap.Height / 2;

            // Example: with a bitmap height of 400, yoffset is 200; with CameraRepeatY at 30, the
            // top is 170 when rotated and 30 otherwise, and the crop is 200 high and full width.
            int sourceTop = (GD.Settings.RotateLiveImage) ? yoffset - GD.Production.CameraRepeatY : GD.Production.CameraRepeatY;
            using (Bitmap safeSource = croppedReferenceImage.Crop(new Rectangle(0, sourceTop, croppedReferenceImage.Bitmap.Width, yoffset), "temp").Bitmap)
            {

                registrationZoneZoomTool.Show(safeSource);


            }
        }

        private void GenericMouseDownHandler(object sender, MouseEventArgs e)
        {
            // A click on the list or on its own button leaves the list open.
            if((sender != butImagesPerLane) && (sender != lbxImagesPerLane))
            {
                lbxImagesPerLane.Hide();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


    }
}

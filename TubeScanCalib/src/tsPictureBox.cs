/*
 * A picture box that draws its image with nearest-neighbour interpolation, so scaled-up pixels
 * stay as sharp blocks instead of being blended.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace TubeScanCalib
{
    public class tsPictureBox : PictureBox
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public tsPictureBox()
        {
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // This is set before the base paint, so that paint draws the image with this mode.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            base.OnPaint(e);
        }
    }
}

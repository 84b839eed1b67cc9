using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// A level gauge: the part FillLevel (0 to 1) of the control is filled with the gradient
    /// from GradientColorOne to GradientColorTwo, from the bottom up (vertical modes) or from
    /// the left (the others). The gradient spans the whole control, so a fuller gauge shows more
    /// of GradientColorOne.
    /// </summary>
    public class nqGradientFillLevel : Control
    {
        private double fillLevel;
        private Color gradientColorOne = Color.Red;
        private Color gradientColorTwo = Color.Green;
        private LinearGradientMode gradientMode = LinearGradientMode.Vertical;

        public nqGradientFillLevel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public double FillLevel
        {
            get { return fillLevel; }
            set { fillLevel = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        public Color GradientColorOne
        {
            get { return gradientColorOne; }
            set { gradientColorOne = value; Invalidate(); }
        }

        public Color GradientColorTwo
        {
            get { return gradientColorTwo; }
            set { gradientColorTwo = value; Invalidate(); }
        }

        public LinearGradientMode GradientMode
        {
            get { return gradientMode; }
            set { gradientMode = value; Invalidate(); }
        }

        /// <summary>
        /// The filled part of the control.
        /// </summary>
        private Rectangle FilledRectangle
        {
            get
            {
                Rectangle r = ClientRectangle;
                if (gradientMode == LinearGradientMode.Vertical)
                {
                    int height = (int)Math.Round(r.Height * fillLevel);
                    return new Rectangle(r.Left, r.Bottom - height, r.Width, height);
                }
                return new Rectangle(r.Left, r.Top, (int)Math.Round(r.Width * fillLevel), r.Height);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle filled = FilledRectangle;
            if (ClientRectangle.Width < 1 || ClientRectangle.Height < 1 || filled.Width < 1 || filled.Height < 1)
                return;
            using (var brush = new LinearGradientBrush(ClientRectangle, gradientColorOne, gradientColorTwo, gradientMode))
                e.Graphics.FillRectangle(brush, filled);
        }
    }
}

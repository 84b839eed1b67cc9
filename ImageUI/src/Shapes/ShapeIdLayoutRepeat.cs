/*
 * An Id label variant with a wider box in fixed colours, pinned to the shape's top-right corner
 * and kept inside the display width.
 */
using System;
using System.Drawing;

namespace ImageUI.Shapes
{
  public class ShapeIdLayoutRepeat : ShapeIdLayoutDefault
  {
    protected override Size LabelSize
    {
      get { return new Size(24, 18); }
    }

    protected override int SmallNumberShift
    {
      // Single-digit Ids move 5 pixels right within the 24-pixel box.
      get { return 5; }
    }

    protected override Color GetFillColor(int id) {
      return Color.GreenYellow;
    }

    protected override Color GetOutlineColor(int id) {
      return Color.Black;
    }

    protected override System.Drawing.Rectangle GetLabelScreenPosition(Shape shape, Graphics g, Size maximumDisplaySize) {
      var labelSize = LabelSize;
      // Takes the smaller of two limits. With Right 300 and a display width of 250, the options
      // are 275 and 225, so the label starts at 225.
      var screenLeft = Math.Min(shape.BoundingBox.Right - labelSize.Width - 1, maximumDisplaySize.Width - labelSize.Width - 1);
      var screenTop = shape.BoundingBox.Top;
      var labelRectangle = new System.Drawing.Rectangle(new Point(screenLeft, screenTop), labelSize);
      return labelRectangle;
    }
  }
}

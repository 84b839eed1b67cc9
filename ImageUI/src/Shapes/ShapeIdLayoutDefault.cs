/*
 * Draws a shape's numeric Id as a small label: a translucent filled box with a fainter outline,
 * both coloured by Id, then the number in bold text. Every size, colour, pen, brush and position
 * is a virtual member, so subclasses such as the repeat layout change the look without rewriting
 * Draw.
 */
using System.Drawing;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  public class ShapeIdLayoutDefault : IShapeIdLayout
  {
    protected virtual Size LabelSize
    {
      get { return new Size(16, 18); }
    }

    protected virtual Font Font
    {
      get { return new Font("Courier New", 12, FontStyle.Bold); }
    }

    protected virtual Color ForegroundColor
    {
      get { return Color.Black; }
    }

    protected virtual int SmallNumberShift
    {
      get { return 0; }
    }

    public virtual void Draw(Shape shape, Graphics g, Size maximumDisplaySize) {
      // Shapes with ShowId off draw no label.
      if (!shape.ShowId)
        return;

      // Ids are treated as one-based; Id 1 selects colour index 0.
      int zeroBasedId = shape.Id - 1;

      //Draw the rectangle
      System.Drawing.Rectangle labelRectangle = GetLabelScreenPosition(shape, g, maximumDisplaySize);
      g.FillRectangle(GetFillBrush(GetFillColor(zeroBasedId)), labelRectangle);
      g.DrawRectangle(GetOutlinePen(GetOutlineColor(zeroBasedId)), labelRectangle);

      //Draw the text
      Brush foreBrush = new SolidBrush(ForegroundColor);
      StringFormat format = new StringFormat()
      {
        Alignment = StringAlignment.Near
      };
      var isNumberSmall = shape.Id < 10;
      // Only single-digit Ids get the shift, which is 0 here.
      var numberShift = isNumberSmall ? SmallNumberShift : 0;
      g.DrawString(shape.Id.ToString(), Font, foreBrush, labelRectangle.X + numberShift, labelRectangle.Y, format);
    }

    protected virtual Color GetFillColor(int id) {
      return AlternatingColors.Instance.ColorFromId(id);
    }

    protected virtual Color GetOutlineColor(int id) {
      return AlternatingColors.Instance.ColorFromId(id);
    }

    protected virtual Pen GetOutlinePen(Color color) {
      // Outline alpha 64 against fill alpha 192 makes the border much fainter than the box.
      return new Pen(new SolidBrush(Color.FromArgb(64, color)));
    }

    protected virtual Brush GetFillBrush(Color color) {
      return new SolidBrush(Color.FromArgb(192, color));
    }

    protected virtual System.Drawing.Rectangle GetLabelScreenPosition(Shape shape, Graphics g, Size maximumDisplaySize) {
      var labelSize = LabelSize;
      // If the shape's left edge is off-screen, the label moves to the right end inside the box:
      // Right 30 with width 16 gives 13. The top works the same way.
      var screenLeft = shape.BoundingBox.Left < 0 ? (shape.BoundingBox.Right - labelSize.Width - 1) : shape.BoundingBox.Left;
      var screenTop = shape.BoundingBox.Top < 0 ? (shape.BoundingBox.Bottom - labelSize.Height - 1) : shape.BoundingBox.Top;
      var labelRectangle = new System.Drawing.Rectangle(new Point(screenLeft, screenTop), labelSize);
      return labelRectangle;
    }
  }
}

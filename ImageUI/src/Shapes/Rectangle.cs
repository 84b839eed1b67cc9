/*
 * A rectangle shape drawn through its drawing strategy only while visible, whose grips are its
 * bounding-box corners and which resizes by dragging one corner against the opposite one.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  /// <summary>
  /// An axis-parallel box; its grips are the four corners of the bounding box.
  /// </summary>
  public class Rectangle : Shape
  {
    public Rectangle(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategie, Color color)
      : base(boundingBox, drawingStrategie, color, new ShapeDefinitionRectangle()) { }

    public override List<Point> Points => GetSortedPointsFromBoundingBox();

    public override void Draw() {
      if (!Visible)
        return;
      DrawingStrategy.DrawRectangle(this);
    }

    public override Shape GetScaledCopy(ZoomProvider zoomProvider) {
      // The box is scaled here, and CopyFromOther with scale true also scales the processing area
      // for the painted copy.
      var copy = new Rectangle(zoomProvider.GetScaledRectangle(BoundingBox), DrawingStrategy, Color);
      copy.CopyFromOther(this, true, zoomProvider);
      return copy;
    }

    public override Shape Clone() {
      var copy = new Rectangle(BoundingBox, DrawingStrategy, Color);
      copy.CopyFromOther(this, false);
      return copy;
    }

    protected override void MoveGrip(Point newPosition) {
      // The opposite corner stays fixed, and the dragged grip id can switch to whichever corner
      // the grip has crossed into.
      MoveBoundingBoxPoint(newPosition);
    }
  }
}

/*
 * A line shape defined only by its own list of two endpoints. The bounding box, validity, hit test
 * and grip edits are all derived from that list, and the rectangle given to the base constructor
 * plays no part. Drawing is handed to the drawing strategy.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  public class Line : Shape
  {
    /// <summary>
    /// Starts with the two constructor endpoints in order. Clone, GetScaledCopy and HitTest read
    /// indices 0 and 1.
    /// </summary>
    private List<Point> points = new List<Point>();

    public Line(Point first, Point second, IDrawingStrategy drawingStrategy, Color color) : base(new System.Drawing.Rectangle(), drawingStrategy, color, new ShapeDefinitionPoints()) {
      points.Add(first);
      points.Add(second);
    }

    public override System.Drawing.Rectangle BoundingBox
    {
      get { return GraphicCalculations.GetRectangleFromPoints(points); }
      // Assignments are discarded, so the line changes only through its points.
      set { }
    }

    public override List<Point> Points
    {
      get { return points; }
    }

    public override bool IsValid
    {
      get
      {
        System.Drawing.Rectangle boundingBox = BoundingBox;
        // Both extents must be positive, so endpoints whose rectangle is flat in either direction
        // make the line invalid.
        return boundingBox.Width > 0 && boundingBox.Height > 0;
      }
    }

    public override void Draw() {
      if (!Visible)
        return;
      DrawingStrategy.DrawLine(this);
    }

    public override Shape GetScaledCopy(ZoomProvider zoomProvider) {
      // Endpoints are scaled before the copy is built; CopyFromOther then brings over the rest of
      // the shape state.
      List<Point> scaledPoints = zoomProvider.GetScaledPoints(Points);
      var copy = new Line(scaledPoints[0], scaledPoints[1], DrawingStrategy, Color);
      copy.CopyFromOther(this, true, zoomProvider);
      return copy;
    }

    public override Shape Clone() {
      var clone = new Line(points[0], points[1], DrawingStrategy, Color);
      clone.CopyFromOther(this, false);
      return clone;
    }

    public override bool HitTest(Point p) {
      using (GraphicsPath path = new GraphicsPath()) {
        path.AddLine(points[0], points[1]);
        // The outline is tested with a 10-pixel-wide pen, so points within about 5 pixels of the
        // segment count as hits.
        return path.IsOutlineVisible(p, new Pen(new SolidBrush(Color.Gray), 10));
      }
    }

    protected override void MoveGrip(Point newPosition) {
      int index = MovingGripId;
      // MovingGripId is the index of the endpoint being dragged; -1 leaves the points unchanged.
      if (index >= 0)
        Points[index] = newPosition;
    }
  }
}

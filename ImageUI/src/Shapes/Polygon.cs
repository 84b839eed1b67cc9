/*
 * An editable polygon held as an ordered point list. The bounding box and grips come from the
 * points. AddPoint places each new point next to its nearest vertex, so drawing order follows
 * where the user clicks. Hit testing uses the filled interior, and fewer than three points make
 * the shape invalid and unhittable.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  public class Polygon : Shape
  {
    public Polygon(IDrawingStrategy drawingStrategy, Color color) : base(new System.Drawing.Rectangle(), drawingStrategy, color, new ShapeDefinitionPoints()) { }

    public Polygon(List<Point> points, IDrawingStrategy drawingStrategy, Color color) : base(new System.Drawing.Rectangle(), drawingStrategy, color, new ShapeDefinitionPoints()) {
      // A null list keeps the empty default; otherwise the caller's list is used directly, not
      // copied.
      if (points != null)
        this.points = points;
    }

    public override bool IsValid
    {
      get { return Points.Count > 2; }
    }

    public override System.Drawing.Rectangle BoundingBox
    {
      get { return GraphicCalculations.GetRectangleFromPoints(points); }
      set { }
    }

    public override List<Point> Points
    {
      get { return points; }
    }

    public override void Draw() {
      if (!Visible)
        return;
      DrawingStrategy.DrawPolygon(this);
    }

    public override Shape GetScaledCopy(ZoomProvider zoomProvider) {
      var copy = new Polygon(zoomProvider.GetScaledPoints(Points), DrawingStrategy, Color);
      copy.CopyFromOther(this, true, zoomProvider);
      return copy;
    }

    public override void AddPoint(Point p) {
      // A point equal to an existing vertex is ignored.
      if (!(from x in Points where x == p select x).Any()) {
        if (Points.Count < 3) {
          Points.Add(p);
          // The first three points are appended in order, and the new one becomes the selected
          // grip.
          SelectedGripId = points.Count - 1;
        }
        else {
          // Finds the nearest vertex; OrderBy is stable, so on a tie the earliest vertex in the
          // list is chosen.
          int insertIndex = Points.IndexOf((from x in Points orderby GraphicCalculations.GetDistance(p, x) select x).First());
          if (insertIndex == 0) {
            Points.Insert(0, p);
            SelectedGripId = 0;
          }
          else if (insertIndex == Points.Count - 1) {
            Points.Add(p);
            SelectedGripId = points.Count - 1;
          }
          else {
            // Inserts on the side whose neighbour is closer. With (0,0),(10,0),(10,10),(0,10) and
            // new point (8,0), the nearest is index 1, the previous neighbour is 8 away and the
            // next about 10.2, so the point goes in at index 1.
            var distanceToPrevious = GraphicCalculations.GetDistance(Points[insertIndex - 1], p);
            var distanceToNext = GraphicCalculations.GetDistance(Points[insertIndex + 1], p);
            if (distanceToPrevious < distanceToNext) {
              Points.Insert(insertIndex, p);
              SelectedGripId = insertIndex;
            }
            else {
              // Pre-increment puts the point just after the nearest vertex and selects that new
              // index.
              Points.Insert(++insertIndex, p);
              SelectedGripId = insertIndex;
            }
          }
        }
      }
    }

    public override bool HitTest(Point p) {
      using (GraphicsPath path = new GraphicsPath()) {
        if (points.Count < 3)
          return false;
        path.AddPolygon(Points.ToArray());
        // IsVisible tests the filled area, unlike Line, which tests only the outline.
        return path.IsVisible(p);
      }
    }

    public override Shape Clone() {
      var clone = new Polygon(CreateCopyOfPoints(), DrawingStrategy, Color);
      clone.CopyFromOther(this, false);
      return clone;
    }

    protected override void MoveGrip(Point newPosition) {
      int index = MovingGripId;
      // MovingGripId indexes into Points; -1 means no vertex is being dragged.
      if (index >= 0)
        Points[index] = newPosition;
    }

    private List<Point> points = new List<Point>();
  }
}

/*
 * A circle shape with a crosshair of six Line children: two thin lines spanning the full box and
 * four thicker ticks reaching a quarter inward from each edge. An optional processing area, when
 * present, supplies ValidBoundaries. The outline colour is pushed to every crosshair line. The
 * reticle writes its center, and the processing-area size when present, back into a reticle data
 * object.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI.Strategies;
using TubeContracts.Inspection;

namespace ImageUI.Shapes
{
  public class Reticle : Circle
  {
    public Reticle(Point center, int radius, IDrawingStrategy drawingStrategy, Color color, int outlineThickness)
      : base(center, radius, drawingStrategy, color) {
      Initialize(center, outlineThickness);
    }

    public Reticle(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color, int outlineThickness)
      : base(boundingBox, drawingStrategy, color) {
      // The center is read from the bounding box the base constructor has just set.
      Initialize(GraphicCalculations.GetCenterOfRectangle(BoundingBox), outlineThickness);
    }

    public override System.Drawing.Rectangle ValidBoundaries
    {
      // When a processing area exists, its box replaces the base boundaries.
      get { return HasProcessingArea ? ProcessingArea.BoundingBox : base.ValidBoundaries; }
    }

    public override Color OutlineColor
    {
      get { return outlineColor; }
      set
      {
        outlineColor = value;
        foreach (Line line in Lines)
          line.OutlineColor = outlineColor;
      }
    }

    public List<Line> Lines { get; private set; }

    public void FillDataObject(ref IReticleData dataObject) {
      // The data object's location is the box center; processing-area sizes are written only when
      // an area exists and are otherwise left unchanged.
      dataObject.Location = GraphicCalculations.GetCenterOfRectangle(BoundingBox);
      if (HasProcessingArea) {
        dataObject.ProcessingAreaWidth = ProcessingArea.BoundingBox.Width;
        dataObject.ProcessingAreaHeight = ProcessingArea.BoundingBox.Height;
      }
    }

    public override void Draw() {
      if (!Visible)
        return;
      DrawingStrategy.DrawReticle(this);
    }

    public override Shape GetScaledCopy(ZoomProvider zoomProvider) {
      // Built from the scaled box, so the constructor regenerates the crosshair at the new size
      // rather than copying the source lines.
      var copy = new Reticle(zoomProvider.GetScaledRectangle(BoundingBox), DrawingStrategy, Color, OutlineThickness);
      copy.CopyFromOther(this, true, zoomProvider);
      return copy;
    }

    /// <summary>
    /// Builds the standard crosshair lines through Initialize, then replaces them with copies of
    /// the lines from the source reticle.
    /// </summary>
    public override Shape Clone() {
      var clone = new Reticle(BoundingBox, DrawingStrategy, Color, OutlineThickness);
      clone.CopyFromOther(this, false);

      clone.Lines.Clear();
      foreach (var line in Lines)
        clone.AddLine(line.Points[0], line.Points[1], line.DrawingStrategy, line.Color, line.OutlineThickness);

      return clone;
    }

    private void Initialize(Point center, int outlineThickness) {
      // Must be set before the ticks below, which read OutlineThickness.
      OutlineThickness = outlineThickness;
      // Tick length is a quarter of the box size by integer division: a width of 21 gives 5.
      int x25 = BoundingBox.Width / 4;
      int y25 = BoundingBox.Height / 4;
      Lines = new List<Line>();
      // Right - 1 is the last pixel inside the box. For box (0,0,21,21) with center (10,10), this
      // line runs (0,10)-(20,10), the left tick (0,10)-(5,10) and the right tick (15,10)-(20,10).
      AddLine(new Point(BoundingBox.Left, center.Y), new Point(BoundingBox.Right - 1, center.Y), DrawingStrategy, Color, 1); //b
      AddLine(new Point(center.X, BoundingBox.Top), new Point(center.X, BoundingBox.Bottom - 1), DrawingStrategy, Color, 1); //l
      AddLine(new Point(BoundingBox.Left, center.Y), new Point(BoundingBox.Left + x25, center.Y), DrawingStrategy, Color, OutlineThickness); //bl
      AddLine(new Point(BoundingBox.Right - 1 - x25, center.Y), new Point(BoundingBox.Right - 1, center.Y), DrawingStrategy, Color, OutlineThickness); //br
      AddLine(new Point(center.X, BoundingBox.Top), new Point(center.X, BoundingBox.Top + y25), DrawingStrategy, Color, OutlineThickness); //lt
      AddLine(new Point(center.X, BoundingBox.Bottom - 1 - y25), new Point(center.X, BoundingBox.Bottom - 1), DrawingStrategy, Color, OutlineThickness); //lb
      // Runs after Lines exists, because the setter walks every line to apply the colour.
      OutlineColor = Color;
    }

    private void AddLine(Point p1, Point p2, IDrawingStrategy drawingStrategy, Color color, int outlineThickness) {
      Lines.Add(new Line(p1, p2, drawingStrategy, color)
      {
        OutlineColor = color,
        OutlineThickness = outlineThickness
      });
    }
  }
}

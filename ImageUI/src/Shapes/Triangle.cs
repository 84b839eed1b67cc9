/*
 * A Polygon created from three given points; it keeps Polygon's editing, so AddPoint can still add
 * more vertices.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  public class Triangle : Polygon
  {
    public Triangle(Point first, Point second, Point third, IDrawingStrategy drawingStrategy, Color color)
      : base(new List<Point>() { first, second, third }, drawingStrategy, color) { }
  }
}

using System.Collections.Generic;
using System.Drawing;

namespace TubeBase
{
    public enum nqShapeType
    {
        Rectangle,
        Ellipse,
        Polygon
    }

    /// <summary>
    /// A zone drawn on the reference image (exclusion region, secondary or matrix inspection
    /// zone), in reference image pixels: a rectangle, the ellipse within it, or a polygon through
    /// its points (Location and Size then bound them).
    /// </summary>
    public class nqShape
    {
        public nqShapeType ShapeType { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public List<Point> PolygonPoints { get; set; } = new List<Point>();

        /// <summary>
        /// Whether the pixel (aX, aY) lies in the shape (a polygon by the even-odd rule).
        /// </summary>
        public bool Contains(int aX, int aY)
        {
            if (aX < Location.X || aY < Location.Y || aX >= Location.X + Size.Width || aY >= Location.Y + Size.Height)
                return false;
            switch (ShapeType)
            {
                case nqShapeType.Ellipse:
                    double dx = (aX + 0.5 - Location.X - Size.Width / 2.0) / (Size.Width / 2.0);
                    double dy = (aY + 0.5 - Location.Y - Size.Height / 2.0) / (Size.Height / 2.0);
                    return dx * dx + dy * dy <= 1;
                case nqShapeType.Polygon:
                    bool inside = false;
                    for (int i = 0, j = PolygonPoints.Count - 1; i < PolygonPoints.Count; j = i++)
                    {
                        Point a = PolygonPoints[i], b = PolygonPoints[j];
                        if ((a.Y > aY) != (b.Y > aY) && aX < (b.X - a.X) * (double)(aY - a.Y) / (b.Y - a.Y) + a.X)
                            inside = !inside;
                    }
                    return inside;
                default:
                    return true;
            }
        }
    }
}

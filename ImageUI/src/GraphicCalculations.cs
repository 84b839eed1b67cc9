using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ImageUI {
	/// <summary>
	/// Integer geometry of rectangles and points shared by the shapes and the drawing context.
	/// </summary>
	public static class GraphicCalculations {

		/// <summary>
		/// Integer halves, so an odd width leans left: left 10 and width 5 give 12.
		/// </summary>
		public static Point GetCenterOfRectangle(Rectangle rectangle) =>
			new Point(rectangle.Left + rectangle.Width / 2, rectangle.Top + rectangle.Height / 2);

		public static Rectangle ExtendRectangle(Rectangle rectangle, int extent) =>
			Rectangle.Inflate(rectangle, extent, extent);

		public static Rectangle GetBoundingBoxOfCircle(Point center, int radius) =>
			new Rectangle(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);

		/// <summary>
		/// The smallest box from the least to the greatest coordinates; empty for no points.
		/// </summary>
		public static Rectangle GetRectangleFromPoints(List<Point> points) {
			if (!points.Any())
				return Rectangle.Empty;
			return Rectangle.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
		}

		public static Rectangle MoveRectangle(Rectangle rectangle, Point shift) =>
			new Rectangle(rectangle.X + shift.X, rectangle.Y + shift.Y, rectangle.Width, rectangle.Height);

		/// <summary>
		/// The point at the given distance from 'from' on the way to 'to'.
		/// </summary>
		public static Point GetIntersectionPoint(Point from, Point to, double radius) {
			double distance = GetDistance(from, to);
			if (distance == 0)
				return from;
			return new Point((int)Math.Round(from.X + (to.X - from.X) * radius / distance),
				(int)Math.Round(from.Y + (to.Y - from.Y) * radius / distance));
		}

		public static double GetDistance(Point first, Point second) {
			double dx = second.X - first.X, dy = second.Y - first.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}
}

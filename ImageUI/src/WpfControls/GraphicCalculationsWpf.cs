using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// Geometry of the WPF controls, in the coordinates of the canvas the shapes lie on.
    /// </summary>
    public static class GraphicCalculationsWpf
    {
        public static double GetDistance(Point first, Point second)
        {
            return (second - first).Length;
        }

        /// <summary>
        /// The part of the offset that keeps the moved rectangle inside 0..boundaries; e.g. a 10 wide
        /// rectangle at x 85 inside a width of 100 moved by 20 only moves by 5. A rectangle larger
        /// than the boundaries ends at 0.
        /// </summary>
        public static Vector KeepRectInsideBoundaries(Rect rectangle, Size boundaries, Vector offset)
        {
            double left = Math.Max(0, Math.Min(boundaries.Width - rectangle.Width, rectangle.Left + offset.X));
            double top = Math.Max(0, Math.Min(boundaries.Height - rectangle.Height, rectangle.Top + offset.Y));
            return new Vector(left - rectangle.Left, top - rectangle.Top);
        }

        /// <summary>
        /// The rectangle of a zoom on a control whose larger side is maximumExtent and whose sides
        /// have the aspect ratio (width / height): the control size divided by the zoom, at the
        /// top-left given relative to the control size (0..1). E.g. zoom 2 at (0.5, 0) on an extent
        /// of 400 with ratio 2 gives 200, 0, 200 x 100.
        /// </summary>
        public static Rect GetAbsoluteRectangle(double zoomFactor, Point relativeTopLeft, double maximumExtent, double aspectRatio)
        {
            var controlSize = aspectRatio >= 1
                ? new Size(maximumExtent, maximumExtent / aspectRatio)
                : new Size(maximumExtent * aspectRatio, maximumExtent);
            return new Rect(relativeTopLeft.X * controlSize.Width, relativeTopLeft.Y * controlSize.Height,
                controlSize.Width / zoomFactor, controlSize.Height / zoomFactor);
        }

        public static Point GetCenterOfRectangle(Rect rectangle)
        {
            return new Point(rectangle.Left + rectangle.Width / 2, rectangle.Top + rectangle.Height / 2);
        }
    }

    /// <summary>
    /// Conversions and helpers of WPF values used by the controls.
    /// </summary>
    public static class WpfExtensions
    {
        /// <summary>
        /// Cuts off the fractions, as image pixels are counted.
        /// </summary>
        public static System.Drawing.Point ToGdiPoint(this Point point)
        {
            return new System.Drawing.Point((int)point.X, (int)point.Y);
        }

        public static Color ToWpfColor(this System.Drawing.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// The rectangle in parts of the size: 0..1 covers the whole size.
        /// </summary>
        public static Rect MakeRelative(this Rect rectangle, Size size)
        {
            return new Rect(rectangle.Left / size.Width, rectangle.Top / size.Height,
                rectangle.Width / size.Width, rectangle.Height / size.Height);
        }

        public static Size ActualSize(this FrameworkElement element)
        {
            return new Size(element.ActualWidth, element.ActualHeight);
        }

        public static Size Multiply(this Size size, double factor)
        {
            return new Size(size.Width * factor, size.Height * factor);
        }

        /// <summary>
        /// The rectangle moved by the offset as far as it stays on the canvas.
        /// </summary>
        public static Rect GetValidTargetPosition(this Canvas canvas, Rect rectangle, Vector offset)
        {
            var validOffset = GraphicCalculationsWpf.KeepRectInsideBoundaries(rectangle, canvas.ActualSize(), offset);
            return new Rect(rectangle.Location + validOffset, rectangle.Size);
        }

        /// <summary>
        /// All elements of type T below the element in the visual tree, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    yield return found;
                }
                foreach (var descendant in child.FindVisualChildren<T>())
                {
                    yield return descendant;
                }
            }
        }
    }
}

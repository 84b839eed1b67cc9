/*
 * Circle is an Ellipse whose bounding box comes either from a center and radius via
 * GraphicCalculations or directly; it adds no behavior of its own.
 */
using System.Drawing;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
    public class Circle: Ellipse
    {
        public Circle(Point center, int radius, IDrawingStrategy drawingStrategy, Color color): base(GraphicCalculations.GetBoundingBoxOfCircle(center, radius), drawingStrategy, color)
        {}

        public Circle(System.Drawing.Rectangle boundingBox,IDrawingStrategy drawingStrategy, Color color): base(boundingBox, drawingStrategy, color)
        {}
    }
}

using System.Collections.Generic;
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.Strategies
{
    /// <summary>
    /// Draws the shapes (given in screen coordinates) and answers the geometry questions whose
    /// answer depends on the display: responding grips and valid shifts.
    /// </summary>
    public interface IDrawingStrategy
    {
        ZoomProvider ZoomProvider { get; set; }

        bool SuppressInteractionSymbols { get; set; }

        Color SelectedShapeOutlineColor { get; }

        void DrawRectangle(Shapes.Rectangle rectangle);

        void DrawEllipse(Ellipse ellipse);

        void DrawPolygon(Polygon polygon);

        void DrawReticle(Reticle reticle);

        void DrawLine(Line line);

        void DrawMeasurementZone(MeasurementZone measurementZone);

        void DrawImageBox(ImageBox imageBox);

        List<Point> FindRespondingGrip(Shape shape, Point interActivePoint);

        Point ValidateShiftForMove(Shape movingShape, Shape shapeBeforeMove, Point shift, bool selectedChildrenOnly);
    }
}

/*
 * An ellipse shape defined by its bounding box. Drawing is handed to the drawing strategy, hit
 * testing uses the ellipse path inside that box, and both copy methods rebuild an Ellipse and then
 * move the remaining state over through CopyFromOther.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
    public class Ellipse: Shape 
    {
        public Ellipse(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color): base(boundingBox, drawingStrategy, color, new ShapeDefinitionRectangle())
        {}

        public override List<Point> Points => GetSortedPointsFromBoundingBox();

        public override bool IsValid
        {
            get
            {
                // A zero or negative width or height is invalid, so a box collapsed to a line or a
                // point is rejected.
                return BoundingBox.Width > 0 && BoundingBox.Height > 0;
            }
        }

        public override void Draw()
        {
            if(!Visible)
            {
                return;
            }
            DrawingStrategy.DrawEllipse(this);
        }

        public override Shape GetScaledCopy(ZoomProvider zoomProvider)
        {
            // The scaled copy starts from the zoom-scaled box and passes true plus the zoom
            // provider to CopyFromOther, while Clone passes false.
            Ellipse copy=new Ellipse(zoomProvider.GetScaledRectangle(BoundingBox), DrawingStrategy, Color);
            copy.CopyFromOther(this, true, zoomProvider);
            return copy;
        }

        public override bool HitTest(Point p)
        {
            using(GraphicsPath path=new GraphicsPath())
            {
                path.AddEllipse(BoundingBox);
                return path.IsVisible(p);
            }
        }

        public override Shape Clone()
        {
            Ellipse copy=new Ellipse(BoundingBox, DrawingStrategy, Color);
            copy.CopyFromOther(this, false);
            return copy;
        }

        protected override void MoveGrip(Point newPosition)
        {
            MoveBoundingBoxPoint(newPosition);
        }
    }
}

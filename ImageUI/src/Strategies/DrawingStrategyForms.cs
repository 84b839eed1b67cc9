/*
 * Renders the shape model with GDI+ and supplies the geometry behind interaction: grip hit testing
 * and clamping of move shifts to the image. Shapes call back into the strategy to draw themselves.
 * In turn, the strategy builds helper Circles and Triangles bound to itself for grips and move
 * pointers, so those helpers travel the same DrawEllipse and DrawPolygon paths. Each shape drawer
 * paints fill, outline and selection outline in that order, then the id label and, for selected
 * shapes, the grips. Graphics and ZoomProvider are set from outside.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ImageUI.Shapes;
using TubeContracts.Enums;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI.Strategies
{
    /// <summary>
    /// GDI+ drawing of the shape types onto Graphics; every Draw call does nothing while Graphics
    /// is null, and DrawImageBox also does nothing without an image.
    /// </summary>
    public class DrawingStrategyForms: IDrawingStrategy
    {
        
        /// <summary>
        /// Graphics and ZoomProvider start out null. DrawShapeId, FindRespondingGrip and
        /// ValidateShiftForMove read ZoomProvider, so it must be assigned before those run.
        /// </summary>
        public DrawingStrategyForms()
        {
            SelectedShapeOutlineColor = Color.Blue;
            ShapeIdLayout = new ShapeIdLayoutDefault();
        }

        /// <summary>
        /// The regular selection pen is 2 wide; SelectedOutlinePenStrong uses 2 + 1 = 3.
        /// </summary>
        public const int SelectedPenThickness=2;

        public static ImageAttributes SemiTransparentAttributes => semiTransparentAttributes;

        public bool SuppressInteractionSymbols { get; set; }

        public Graphics Graphics { get; set; }

        public IShapeIdLayout ShapeIdLayout { get; set; }

        public const int GripDisplayRadius=5;

        /// <summary>
        /// This radius has three uses: the radius of the moving-grip ring, the screen-space grab
        /// distance in FindRespondingGrip, and the gap between a shape edge and the move-pointer
        /// tips.
        /// </summary>
        public const int GripResponseRadius=25;

        /// <summary>
        /// Alpha 127 of 255 makes the grip fill roughly half-transparent white.
        /// </summary>
        public Color GripFillColor => Color.FromArgb(127,Color.White);
    
        private void DrawShapeId(Shape shape)
        {
            ShapeIdLayout.Draw(shape, Graphics, ZoomProvider.MaximumDisplaySize);
        }

        /// <summary>
        /// Through this path every drawn shape gets its id label, but only selected shapes get
        /// grips and move pointers.
        /// </summary>
        private void DrawShapeAdditions(Shape shape)
        {
            DrawShapeId(shape);
            if(shape.IsSelected)
            {
                DrawInteractionSymbols(shape);
            }
        }

        public ZoomProvider ZoomProvider { get; set; }

        /// <summary>
        /// Each access builds a new Pen from the current SelectedShapeOutlineColor, so a color
        /// change shows on the next draw.
        /// </summary>
        public Pen SelectedOutlinePen => new Pen(new SolidBrush(SelectedShapeOutlineColor), SelectedPenThickness);

        public Pen SelectedOutlinePenStrong => new Pen(new SolidBrush(SelectedShapeOutlineColor), SelectedPenThickness+1);

        public Color GripContourColor => Color.Black;

        public Color GripSelectedColor => Color.Cyan;

        public Color SelectedShapeOutlineColor { get; set; }

        public bool SuppressTouchHelpers { get; set; }

        public void DrawRectangle(Shapes.Rectangle rectangle)
        {
            if(Graphics==null)
            {
                return;
            }
            if(rectangle.DrawFilled)
            {
                Graphics.FillRectangle(new SolidBrush(rectangle.FillColor), rectangle.BoundingBox);
            }

            if(rectangle.DrawOutline)
            {
                Graphics.DrawRectangle(GetOutlinePen(rectangle), rectangle.BoundingBox);
            }

            // This is drawn after fill and outline so the selection frame stays visible over them.
            if(rectangle.IsSelected)
            {
                Graphics.DrawRectangle(SelectedOutlinePen, rectangle.BoundingBox);
            }

            DrawShapeAdditions(rectangle);
        }

        public void DrawEllipse(Ellipse ellipse)
        {
            if(Graphics==null)
            {
                return;
            }
            if(ellipse.DrawFilled)
            {
                Graphics.FillEllipse(new SolidBrush(ellipse.FillColor), ellipse.BoundingBox);
            }
            
            if(ellipse.DrawOutline)
            {
                Graphics.DrawEllipse(GetOutlinePen(ellipse), ellipse.BoundingBox);
            }
            
            if(ellipse.IsSelected)
            {
                Graphics.DrawEllipse(SelectedOutlinePen, ellipse.BoundingBox);
            }

            DrawShapeAdditions(ellipse);
        }

        public void DrawPolygon(Polygon polygon)
        {
            if(Graphics==null)
            {
                return;
            }
            List<Point> points = polygon.Points;
            Point[] pointArray = points.ToArray();
            // An empty polygon draws nothing. A single point has no segment, so only its grips are
            // shown and no id label is drawn.
            if(!points.Any())
            {
                return;
            }
            if(points.Count == 1)
            {
                DrawInteractionSymbols(polygon);
                return;
            }
            // After the single-point case this means exactly two points. They become a thin line
            // in the fill color whether or not DrawFilled is set; three or more points are filled
            // only when DrawFilled is true.
            if(points.Count() <=2)
            {
                Graphics.DrawLine(new Pen(new SolidBrush(polygon.FillColor)), points[0], points[1]);
            }
            else if(polygon.DrawFilled)
            {
                Graphics.FillPolygon(new SolidBrush(polygon.FillColor), pointArray);
            }

            if(polygon.DrawOutline)
            {
                DrawPolygonOutline(pointArray, GetOutlinePen(polygon));
            }

            if(polygon.IsSelected)
            {
                DrawPolygonOutline(pointArray, SelectedOutlinePen);
            }
            DrawShapeAdditions(polygon);
        }

        public void DrawReticle(Reticle reticle)
        {
            if(Graphics==null)
            {
                return;
            }
            // The plain circle is skipped for a selected reticle because the stronger selection
            // circle drawn at the end takes its place.
            if(!reticle.IsSelected)
            {
                Graphics.DrawEllipse(GetOutlinePen(reticle), reticle.BoundingBox);
            }
            foreach(Line line in reticle.Lines)
            {
                DrawLine(line);
            }
            if(reticle.HasProcessingArea)
            {
                reticle.ProcessingArea.Draw();
            }
            
            if(reticle.IsSelected)
            {
                Graphics.DrawEllipse(SelectedOutlinePenStrong, reticle.BoundingBox);
            }
            DrawShapeAdditions(reticle);
        }

        public void DrawLine(Line line)
        {
            if(Graphics==null)
            {
                return;
            }
            List<Point> points = line.Points;
            Point[] pointArray = points.ToArray();
            if(!points.Any())
            {
                return;
            }
            if(points.Count == 1)
            {
                DrawInteractionSymbols(line);
                return;
            }

            // An unselected line gets a default-width base stroke in the fill color; a selected
            // line gets the strong outline below instead.
            if(!line.IsSelected)
            {
                Graphics.DrawLine(new Pen(new SolidBrush(line.FillColor)), points[0], points[1]);
            }

            if(line.DrawOutline)
            {
                DrawPolygonOutline(pointArray, GetOutlinePen(line));
            }

            if(line.IsSelected)
            {
                DrawPolygonOutline(pointArray, SelectedOutlinePenStrong);
            }
            DrawShapeAdditions(line);
        }

        public void DrawMeasurementZone(MeasurementZone measurementZone)
        {
            if(measurementZone.HasPartner)
            {
                // Interaction symbols are switched off only while the connector draws, and the
                // previous setting is restored afterwards, so a suppression set by an outer caller
                // is not cleared.
                bool suppress=SuppressInteractionSymbols;
                SuppressInteractionSymbols=true;
                measurementZone.Connector.Draw();
                SuppressInteractionSymbols=suppress;
            }
            foreach(Reticle reticle in measurementZone.Reticles)
            {
                reticle.Draw();
            }
            // The zone's own grips appear only when it has a partner and that connector is
            // selected.
            if(measurementZone.HasPartner && measurementZone.Connector.IsSelected)
            {
                DrawInteractionSymbols(measurementZone);
            }
        }

        public void DrawImageBox(ImageBox imageBox)
        {
            if(imageBox.Image==null || Graphics==null)
            {
                return;
            }
            // A moving box is drawn through SemiTransparentAttributes. In both branches the whole
            // source image is stretched into the bounding box.
            if(imageBox.IsMoving)
            {
                Graphics.DrawImage(imageBox.Image, imageBox.BoundingBox, 0, 0, imageBox.Image.Width, imageBox.Image.Height, GraphicsUnit.Pixel, SemiTransparentAttributes);
            }
            else
            {
                Graphics.DrawImage(imageBox.Image, imageBox.BoundingBox, 0, 0, imageBox.Image.Width, imageBox.Image.Height, GraphicsUnit.Pixel);
            }
            if(imageBox.HasProcessingArea)
            {
                imageBox.ProcessingArea.Draw();
            }
            if(imageBox.HasRegionOfInterest)
            {
                imageBox.RegionsOfInterest.ForEach(roi=>roi.Draw());
            }
        }

        private void DrawPolygonOutline(Point[] pointArray, Pen pen)
        {
            // A two-point array is drawn as a single segment instead of a closed polygon.
            if(pointArray.GetLength(0) == 2)
            {
                Graphics.DrawLine(pen, pointArray[0], pointArray[1]);
                return;
            }
            Graphics.DrawPolygon(pen, pointArray);
        }

        private Pen GetOutlinePen(Shape shape)
        {
            return new Pen(new SolidBrush(shape.OutlineColor), shape.OutlineThickness);
        }

        private void DrawResizeGrips(Shape shape)
        {
            for(int i=0; i< shape.Points.Count(); ++i)
            { 
                Point p=shape.Points[i];
                // Touch-helper rings go under the grip dot: the moving ring (radius 25) and the
                // selected ring (radius 15) are drawn first. Every point then gets its grip
                // whether or not SuppressTouchHelpers is set.
                if(!SuppressTouchHelpers)
                {
                    if(i==shape.MovingGripId)
                    {
                        DrawMovingGrip(p);
                    }
                    if(i==shape.SelectedGripId)
                    {
                        DrawSelectedGrip(p);
                    }
                }
                DrawGrip(p);
            }
        }

        private void DrawInteractionSymbols(Shape shape)
        {
            // SuppressInteractionSymbols hides everything. SuppressTouchHelpers still lets resize
            // grips through but hides the move pointers.
            if(SuppressInteractionSymbols)
            {
                return;
            }
            if(shape.IsResizeable)
            {
                DrawResizeGrips(shape);
            }
            if(SuppressTouchHelpers)
            {
                return;
            }
            if(shape.IsMoving && shape.IsMoveable )
            {
                DrawMovePointers(shape);
            }
        }

        private void DrawGrip(Point p)
        {
            // This Circle draws through DrawEllipse of this same strategy, like any other ellipse.
            Circle circle=new Circle(p, GripDisplayRadius, this, GripFillColor)
            {
                OutlineColor=GripContourColor,
                OutlineThickness=1
            };
            circle.Draw();
        }

        private void DrawSelectedGrip(Point p)
        {
            int difference=20;
            // 5 + 20 / 2 = 15, so the selected ring has three times the radius of the grip dot,
            // which is 5.
            int radius=5 + (difference / 2);
            Circle circle=new Circle(p, radius, this, GripSelectedColor)
            {
                Alpha=0,
                OutlineColor=GripSelectedColor,
                OutlineThickness=2
            };
            circle.Draw();
        }

        private void DrawMovingGrip(Point p)
        {
            Circle circle=new Circle(p, GripResponseRadius, this, GripSelectedColor)
            {
                Alpha=0,
                OutlineColor=GripSelectedColor,
                OutlineThickness=2
            };
            circle.Draw();
        }

        private void DrawMovePointers(Shape shape)
        {
            // Each pointer's tip sits 25 beyond the middle of one edge, and its 60-wide base sits
            // 10 beyond that edge. For example, Top 100 and center X 200 give the tip (200,75) and
            // the base corners (170,90) and (230,90).
            Point center = new Point(shape.BoundingBox.Left + shape.BoundingBox.Width / 2, shape.BoundingBox.Top + shape.BoundingBox.Height / 2);
            List<Triangle> triangles = new List<Triangle>();

            triangles.Add(GetMovePointer(new Point(center.X, shape.BoundingBox.Top - GripResponseRadius), new Point(center.X - 30, shape.BoundingBox.Top - 10), new Point(center.X + 30, shape.BoundingBox.Top - 10)));
            triangles.Add(GetMovePointer(new Point(shape.BoundingBox.Left - GripResponseRadius, center.Y), new Point(shape.BoundingBox.Left - 10, center.Y - 30), new Point(shape.BoundingBox.Left - 10, center.Y + 30)));
            triangles.Add(GetMovePointer(new Point(center.X, shape.BoundingBox.Bottom + GripResponseRadius), new Point(center.X - 30, shape.BoundingBox.Bottom + 10), new Point(center.X + 30, shape.BoundingBox.Bottom + 10)));
            triangles.Add(GetMovePointer(new Point(shape.BoundingBox.Right + GripResponseRadius, center.Y), new Point(shape.BoundingBox.Right + 10, center.Y - 30), new Point(shape.BoundingBox.Right + 10, center.Y + 30)));

            foreach(Triangle triangle in triangles)
            {
                triangle.Draw();
            }
        }

        private Triangle GetMovePointer(Point p1, Point p2, Point p3)
        {
            Triangle triangle=new Triangle(p1, p2, p3, this, GripFillColor)
            {
                OutlineColor=GripSelectedColor,
                OutlineThickness=2
            };
            return triangle;
        }

        public List<Point> FindRespondingGrip(Shape shape, Point interActivePoint)
        {
            // An unselected shape has no responding grips and gets an empty list.
            List<Point> intersectPoints=new List<Point>();
            if(!shape.IsSelected)
            {
                return intersectPoints;
            }

            // Distances are truncated to int and compared with the 25-pixel screen radius mapped
            // to image units, then sorted nearest first. For example, points at distances 30, 4
            // and 12 with a mapped limit of 20 yield the point at 4 and then the point at 12.
            IEnumerable<(int distance,int index)> indexDistances=
            shape.Points.Select(p=>(distance:(int)GraphicCalculations.GetDistance(p,interActivePoint),index:shape.Points.IndexOf(p)))
                .Where(x=>x.distance <= ZoomProvider.ScreenToImageMapping(GripResponseRadius))
                .OrderBy(x =>x.distance).ToList();

            foreach((int distance,int index)x in indexDistances)
            {
                intersectPoints.Add(shape.Points[x.index]);
            }
            return intersectPoints;
        }

        public Point ValidateShiftForMove(Shape movingShape, Shape shapeBeforeMove, Point shift, bool selectedChildrenOnly)
        {
            Point validShift=shift;
            // A shape with children is not checked against its own bounds. Each child in the list
            // (only selected ones when selectedChildrenOnly is set) clamps the shift in turn, and
            // one child's result is the next child's input, so the final shift fits every child
            // checked. Children are matched to shapeBeforeMove's children by index.
            if(movingShape.Children != null)
            {
                var selectedChildren = selectedChildrenOnly? movingShape.Children.Where(s=>s.IsSelected).ToList():movingShape.Children.ToList();
                foreach(Shape childShape in selectedChildren)
                {
                    int indexOfChild=movingShape.Children.IndexOf(childShape);
                    validShift = ValidateShiftForMove(childShape, shapeBeforeMove.Children[indexOfChild], validShift, selectedChildrenOnly);
                }
                return validShift;
            }
            Point maximumSize=new Point(ZoomProvider.ImageRectangle.Right, ZoomProvider.ImageRectangle.Bottom);
            Rectangle validBoundaries=shapeBeforeMove.ValidBoundaries;
            int xLeft=validBoundaries.Left+ shift.X;
            int yTop=validBoundaries.Top + shift.Y;
            // Each of these values is negative by exactly the overflow past one image edge,
            // measured on the pre-move valid boundaries plus the shift.
            int xRight=maximumSize.X-(validBoundaries.Right + shift.X);
            int yBottom=maximumSize.Y-(validBoundaries.Bottom + shift.Y);
            if(xLeft<0)
            {
                validShift.X=shift.X-xLeft;
            }
            if(yTop<0)
            {
                validShift.Y=shift.Y-yTop;
            }
            // Example: image right 100, boundaries right 90 and shift.X 20 give xRight -10 and a
            // shift of 10. If a shape overflows both sides, the right and bottom clamps run last
            // and win.
            if(xRight<0)
            {
                validShift.X=shift.X+xRight;
            }
            if(yBottom<0)
            {
                validShift.Y=shift.Y+yBottom;
            }
            return validShift;
        }

        /// <summary>
        /// This static field is created once from ImageAttributeCreator with 0.5f and shared by all
        /// instances.
        /// </summary>
        private static ImageAttributes semiTransparentAttributes=ImageAttributeCreator.Instance.Get(0.5f);
    }
}

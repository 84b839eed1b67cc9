/*
 * Editable polygon backed by a WPF Polygon, with each vertex matched by index to a grip. A press
 * or PrepareStartPosition snapshots the vertices into startMovingPoints. Each Move rebuilds the
 * vertices from that snapshot plus a total offset, clamps the offset to keep the polygon on the
 * canvas, and re-places the grips. AddPoint inserts a vertex next to its nearest existing one and
 * adds a grip for it, and a grip's new center is written back into its vertex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageUI.WpfControls.Shapes
{
    public class Polygon : ShapeBase
    {
        /// <summary>
        /// Vertices at the start of the current drag; empty until filled, and GetValidOffset throws
        /// while empty.
        /// </summary>
        protected List<Point> startMovingPoints = new List<Point>();

        public Polygon(ImageControl imageControl,
                       Action<ShapeBase> shapeSelectedAction,
                       Func<Point, bool> shapeStartMoveAction,
                       Func<Point, bool> ShapeMovingAction)
            : base(new System.Windows.Shapes.Polygon(), imageControl, shapeSelectedAction, shapeStartMoveAction, ShapeMovingAction)
        {
        }

        public override bool IsValidShape => (shape as System.Windows.Shapes.Polygon).Points.Count > 0;

        public PointCollection Points
        {
            get { return (shape as System.Windows.Shapes.Polygon).Points; }
            set { (shape as System.Windows.Shapes.Polygon).Points = value; }
        }

        /// <summary>
        /// With no points Min and Max throw, so check IsValidShape first.
        /// </summary>
        public override Rect? BoundingBox
        {
            get
            {
                var left = Points.Min(p => p.X);
                var top = Points.Min(p => p.Y);
                var right = Points.Max(p => p.X);
                var bottom = Points.Max(p => p.Y);

                return GetValidRectangle(left, top, right - left, bottom - top);
            }
        }

        protected override void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.Shape_MouseLeftButtonDown(sender, e);
            // Snapshot taken after the base handler, so offsets count from the positions at press
            // time.
            SaveStartMovingPoints();
        }

        protected override void Shape_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without capture is not forwarded to the base.
            if (!shape.IsMouseCaptured)
            {
                return;
            }

            base.Shape_MouseLeftButtonUp(sender, e);
        }

        protected void SaveStartMovingPoints()
        {
            startMovingPoints = (shape as System.Windows.Shapes.Polygon).Points.ToList();
        }

        /// <summary>
        /// Example: start x from 10 to 60 on a 100-wide canvas; offset -25 gives minX -15, so the
        /// offset becomes -10; offset 50 gives maxX 110, so it becomes 40. The left and top checks
        /// win when both edges overflow.
        /// </summary>
        public Vector GetValidOffset(Vector shapeOffset)
        {
            var canvas = imageControl.Canvas;
            var minX = startMovingPoints.Min(x => x.X) + shapeOffset.X;
            var minY = startMovingPoints.Min(x => x.Y) + shapeOffset.Y;
            var maxX = startMovingPoints.Max(x => x.X) + shapeOffset.X;
            var maxY = startMovingPoints.Max(x => x.Y) + shapeOffset.Y;

            if (minX < 0)
            {
                shapeOffset.X -= minX;
            }
            else if (maxX >= canvas.ActualWidth)
            {
                shapeOffset.X -= maxX - canvas.ActualWidth;
            }
            if (minY < 0)
            {
                shapeOffset.Y -= minY;
            }
            else if (maxY >= canvas.ActualHeight)
            {
                shapeOffset.Y -= maxY - canvas.ActualHeight;
            }
            return shapeOffset;
        }

        public override void Move(Rect newBoundingBox)
        {
            // Offset runs from boundingBoxBeforeMove's top-left; the returned delta is dropped.
            var currBoundingBox = this.boundingBoxBeforeMove;
            var offset = new Vector(newBoundingBox.Left - currBoundingBox.Left, newBoundingBox.Top - currBoundingBox.Top);
            Move(offset);
        }

        /// <summary>
        /// Takes the total offset since the snapshot and returns only this call's change of the
        /// bounding box's top-left. Example: snapshot left 10, previous call left 15, offset 8
        /// gives left 18 and a returned X of 3.
        /// </summary>
        public override Vector Move(Vector shapeOffset)
        {
            var newPoints = new List<Point>();
            var points = (shape as System.Windows.Shapes.Polygon).Points;
            var bkp = BoundingBox;

            var validOffset = GetValidOffset(shapeOffset);

            foreach (var p in startMovingPoints)
            {
                var newP = p + validOffset;
                newPoints.Add(newP);
            }

            // The collection is cleared and refilled, so references to Points keep seeing the same
            // object.
            points.Clear();
            newPoints.ForEach(x => points.Add(x));
            PlaceGrips();

            var after = BoundingBox;

            return new Vector(after.Value.Left - bkp.Value.Left, after.Value.Top - bkp.Value.Top);
        }

        public void AddPoint(Point p)
        {
            var points = (shape as System.Windows.Shapes.Polygon).Points;
            var pointsList = points.ToList();

            AddPointToList(p, pointsList);

            points.Clear();
            pointsList.ForEach(x => points.Add(x));

            // grips.Count before adding is the new grip's index; PlaceGrips matches grips to
            // points by position.
            AddNewGrip(grips.Count);

            SetTop();
            PlaceGrips();
        }

        /// <summary>
        /// Ignores exact duplicates and appends while there are fewer than three points. Otherwise
        /// the point goes beside its nearest point: at the front or end if that is first or last,
        /// else on the side of the closer neighbour, after it on ties. Example: A(0,0), B(10,0),
        /// C(20,0), D(30,0) and p(12,1): B is nearest and C closer than A, giving A, B, p, C, D.
        /// </summary>
        protected void AddPointToList(Point p, List<Point> pointList)
        {
            if (!pointList.Where(x => x == p).Any())
            {
                if (pointList.Count < 3)
                {
                    pointList.Add(p);
                }
                else
                {
                    // OrderBy is stable, so the earliest of equally near points wins.
                    var minDistancePoint = pointList.OrderBy(x => GraphicCalculationsWpf.GetDistance(p, x)).First();
                    var idx = pointList.IndexOf(minDistancePoint);

                    if (idx == 0)
                    {
                        pointList.Insert(0, p);
                    }
                    else if (idx == pointList.Count - 1)
                    {
                        pointList.Add(p);
                    }
                    else
                    {
                        var dist2Before = GraphicCalculationsWpf.GetDistance(pointList[idx - 1], p);
                        var dist2After = GraphicCalculationsWpf.GetDistance(pointList[idx + 1], p);

                        if (dist2Before < dist2After)
                        {
                            pointList.Insert(idx, p);
                        }
                        else
                        {
                            idx++;
                            pointList.Insert(idx, p);
                        }
                    }
                }
            }
        }

        public override void PlaceGrips()
        {
            var points = (shape as System.Windows.Shapes.Polygon).Points.ToList();
            var gripList = grips.ToList();

            // Grip i takes vertex i; passing false keeps CenterPositionChanged from firing.
            for (var i = 0; i < grips.Count; i++)
            {
                grips[i].SetCenterPosition(points[i], invokeChangedAction: false);
            }
        }

        /// <summary>
        /// Tag must hold the vertex index as a boxed int, or the cast throws.
        /// </summary>
        protected override void OnGripCenterChanged(Grip sender, Point center)
        {
            (shape as System.Windows.Shapes.Polygon).Points[(int)sender.Tag] = center;
        }

        /// <summary>
        /// Snapshot follows the base preparation, so a later Move starts from the current vertices.
        /// </summary>
        public override void PrepareStartPosition()
        {
            base.PrepareStartPosition();
            SaveStartMovingPoints();
        }
    }
}

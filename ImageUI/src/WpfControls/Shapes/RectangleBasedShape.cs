/*
 * Keeps a shape's geometry as one rectangle: the shape's Canvas left and top plus its Width and
 * Height. Grips are created hidden in the constructor, and PlaceGrips puts them at the corners and
 * edge midpoints of the current BoundingBox. Dragging a grip goes through OnGripCenterChanged,
 * which moves only the edges tied to that grip, clamps them to the canvas, writes the new box with
 * SetBoundingBox and then repositions all grips. Whole-shape moves either take a target box as
 * given or shift by an offset that GetValidOffset first pulls back inside the canvas. IsValidShape
 * rejects a missing box or one below the configured minimum size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageUI.WpfControls.Shapes
{
    /// <summary>
    /// Shape whose geometry is one bounding box, edited through one grip per GripId.
    /// </summary>
    public abstract class RectangleBasedShape : ShapeBase
    {
        public RectangleBasedShape(System.Windows.Shapes.Shape shape,
                                   ImageControl imageControl,
                                   Action<ShapeBase> shapeSelectedAction,
                                   Func<Point, bool> shapeStartMoveAction,
                                   Func<Point, bool> ShapeMovingAction)
            : base(shape, imageControl, shapeSelectedAction, shapeStartMoveAction, ShapeMovingAction)
        {
            // One grip per enum value, so PlaceGrips can index every direction; grips start hidden
            // until selection.
            foreach (var gripId in (GripId[])Enum.GetValues(typeof(GripId)))
            {
                AddNewGrip(gripId);
            }

            SetGripVisibility(false);
        }

        public override bool IsValidShape
        {
            get
            {
                // A shape with no bounding box yet is invalid, and this check must come before
                // reading Value below.
                if (!BoundingBox.HasValue)
                {
                    return false;
                }

                var rect = BoundingBox.Value;
                // Shapes smaller than the configured minimum in either dimension count as invalid.
                var minSize = ZoneEditorControl.Settings.MinimumRectangleBasedShapeSizeInPixel;

                if (rect.Width < minSize || rect.Height < minSize)
                {
                    return false;
                }

                return true;
            }
        }

        protected override void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.Shape_MouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Applies the rect exactly as given, with no clamping; the grip and offset paths clamp
        /// before calling it, while Move(Rect) does not.
        /// </summary>
        public void SetBoundingBox(Rect rect)
        {
            Canvas.SetLeft(shape, rect.Left);
            Canvas.SetTop(shape, rect.Top);
            shape.Width = rect.Width;
            shape.Height = rect.Height;
            shape.InvalidateVisual();
        }

        public override void PrepareStartPosition()
        {
            base.PrepareStartPosition();
        }

        /// <summary>
        /// Returns a zero offset when there is no box; otherwise KeepRectInsideBoundaries adjusts
        /// the requested offset against the canvas's actual size.
        /// </summary>
        public Vector GetValidOffset(Vector shapeOffset)
        {
            if (!BoundingBox.HasValue)
            {
                return new Vector();
            }

            var rect = BoundingBox.Value;
            var canvas = imageControl.Canvas;
            var validOffset = GraphicCalculationsWpf.KeepRectInsideBoundaries(rect, new Size(canvas.ActualWidth, canvas.ActualHeight), shapeOffset);
            return validOffset;
        }

        public override void Move(Rect newBoundingBox)
        {
            // The target box is used without clamping, and grips are moved to match it.
            SetBoundingBox(newBoundingBox);
            PlaceGrips();
        }

        /// <summary>
        /// Unlike Polygon, this moves from the current box, so callers pass incremental offsets.
        /// </summary>
        public override Vector Move(Vector shapeOffset)
        {
            // The offset is clamped before it is added to the current box, and the returned vector
            // is the clamped one, so the caller learns how far the shape really moved.
            var validOffset = GetValidOffset(shapeOffset);
            var rect = BoundingBox.Value;
            SetBoundingBox(new Rect(rect.Left + validOffset.X, rect.Top + validOffset.Y, rect.Width, rect.Height));
            PlaceGrips();

            return validOffset;
        }

        protected override void OnGripCenterChanged(Grip sender, Point center)
        {
            var canvas = imageControl.Canvas;
            // The grip's Tag is cast to GripId, so every grip on this shape must carry one.
            var gripId = (GripId)sender.Tag;

            var bb = BoundingBox;
            if (!bb.HasValue)
            {
                return;
            }

            var rect = bb.Value;
            var left = rect.Left;
            var right = rect.Right;
            var top = rect.Top;
            var bottom = rect.Bottom;
            var x = center.X;
            var y = center.Y;

            var yChanged = false;
            var yFixed = false;
            var xChanged = false;
            var xFixed = false;
            // "Fixed" marks a dragged left or bottom edge and "Changed" a dragged right or top
            // edge, each paired with its opposite edge in ExtensionFromCoordinates; North and
            // South leave X alone, East and West leave Y alone.
            switch (gripId)
            {
                case GripId.NorthWest:
                    xFixed = true;
                    yChanged = true;
                    break;
                case GripId.North:
                    yChanged = true;
                    break;
                case GripId.NorthEast:
                    xChanged = true;
                    yChanged = true;
                    break;
                case GripId.East:
                    xChanged = true;
                    break;
                case GripId.SouthEast:
                    xChanged = true;
                    yFixed = true;
                    break;
                case GripId.South:
                    yFixed = true;
                    break;
                case GripId.SouthWest:
                    xFixed = true;
                    yFixed = true;
                    break;
                case GripId.West:
                    xFixed = true;
                    break;
            }

            if (xFixed)
            {
                // The dragged x is paired with the unchanged right edge; for example, dragging the
                // West grip to x 80 with right 60 on a 200-wide canvas swaps them, giving X 60 and
                // Width 20.
                rect.Width = ExtensionFromCoordinates(ref x, ref right, canvas.ActualWidth);
                rect.X = x;
            }
            else if (xChanged)
            {
                // The unchanged left edge is paired with the dragged x, and X stays at left unless
                // the drag crosses it and the pair is swapped.
                rect.Width = ExtensionFromCoordinates(ref left, ref x, canvas.ActualWidth);
                rect.X = left;
            }
            // Vertical edges follow the same pattern: a top-edge drag pairs y with bottom, and a
            // bottom-edge drag pairs top with y.
            if (yChanged)
            {
                rect.Height = ExtensionFromCoordinates(ref y, ref bottom, canvas.ActualHeight);
                rect.Y = y;
            }
            else if (yFixed)
            {
                rect.Height = ExtensionFromCoordinates(ref top, ref y, canvas.ActualHeight);
                rect.Y = top;
            }

            // PlaceGrips passes invokeChangedAction false, so moving the other grips here does not
            // re-enter this handler. The dragged grip also snaps to the clamped corner or edge.
            SetBoundingBox(rect);
            PlaceGrips();
        }

        /// <summary>
        /// Clamps both coordinates to [0, max] and orders them, so dragging one edge past the other
        /// flips the rectangle instead of giving a negative size; e.g. 80 and 30 give a start of 30
        /// and a size of 50.
        /// </summary>
        private double ExtensionFromCoordinates(ref double c1, ref double c2, double extensionMax)
        {
            c1 = Math.Max(0, Math.Min(extensionMax, c1));
            c2 = Math.Max(0, Math.Min(extensionMax, c2));

            if (c1 > c2)
            {
                var tmp = c1;
                c1 = c2;
                c2 = tmp;
            }

            c1 = Math.Max(0, c1);
            c2 = Math.Min(extensionMax, c2);
            return c2 - c1;
        }

        public override void PlaceGrips()
        {
            var bb = BoundingBox;
            if (!bb.HasValue)
            {
                return;
            }

            var rect = bb.Value;
            // Mid-edge grips sit at half width or height, e.g. left 10, width 40 gives x 30.
            var centerX = rect.Left + rect.Width / 2;
            var centerY = rect.Top + rect.Height / 2;
            var right = rect.Left + rect.Width;
            var bottom = rect.Top + rect.Height;

            // NorthWest sits on rect.Location, the top-left corner. Corner grips use left or right
            // with top or bottom, and the four edge grips use the midpoints.
            grips[GripId.NorthWest].SetCenterPosition(rect.Location, invokeChangedAction: false);
            grips[GripId.North].SetCenterPosition(new Point(centerX, rect.Top), invokeChangedAction: false);
            grips[GripId.NorthEast].SetCenterPosition(new Point(right, rect.Top), invokeChangedAction: false);
            grips[GripId.East].SetCenterPosition(new Point(right, centerY), invokeChangedAction: false);
            grips[GripId.SouthEast].SetCenterPosition(new Point(right, bottom), invokeChangedAction: false);
            grips[GripId.South].SetCenterPosition(new Point(centerX, bottom), invokeChangedAction: false);
            grips[GripId.SouthWest].SetCenterPosition(new Point(rect.Left, bottom), invokeChangedAction: false);
            grips[GripId.West].SetCenterPosition(new Point(rect.Left, centerY), invokeChangedAction: false);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ImageUI.WpfControls.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;
using Polygon = ImageUI.WpfControls.Shapes.Polygon;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace ImageUI.WpfControls
{
    public partial class ZoneEditorControl : ImageControl
    {
        protected delegate ShapeBase CreateShape(ImageControl imageControl, Action<ShapeBase> shapeSelectedAction,
            Func<System.Windows.Point, bool> shapeStartMoveAction, Func<System.Windows.Point, bool> ShapeMovingAction);

        /// <summary>
        /// Only the shape-based modes have entries. CreateNewShape checks IsShapeBasedDrawingActive
        /// before the lookup, because other keys would throw.
        /// </summary>
        protected static IDictionary<ZoneEditorDrawingMode, CreateShape> shapeFactory =
            new Dictionary<ZoneEditorDrawingMode, CreateShape>();

        public static IZoneProcessingSystemSettings Settings;

        public List<ShapeBase> Shapes
        {
            get { return shapes; }
        }

        public ZoneType CurrentZoneType
        {
            get { return currentZoneType; }
            set
            {
                currentZoneType = value;
                // Changing the zone type drops any selection, so a selected shape does not keep a
                // layout from the previous type.
                UnselectAllShapes();
            }
        }

        /// <summary>
        /// Notify subscribers, that selected edge is drawn.
        /// </summary>
        public Action<LineStruct> NewEdgeDrawnAction;

        /// <summary>
        /// Notify subscribers, that there are points of new mask/chip brush to check.
        /// </summary>
        /// <field name="DrawingLineInfo">Data of point-based stroke drawn.</field>
        /// <field name="isGlass">Indicator, if the stroke is drawn in glass mode (Eraser, which takes mask away; Pen draws mask).</field>
        /// <field name="currentZone">Zone type the stroke is related to.</field>
        public Action<DrawingLineInfo, bool, ZoneType> NewPixelBasedStrokeDrawnAction;

        /// <summary>
        /// Notify subscribers that the brush stroke drawing is finished,
        /// so recalculation of used exclusion area is needed.
        /// </summary>
        public Action PixelBasedDrawingFinishedAction;

        public Action<ZoneType> ZoneTypeChangedAction;

        public Action<System.Windows.Point> AllZonesMovingAction;
        /// <summary>
        /// Notify subscribers, that new ZoneEditor's start point is defined.
        /// </summary>
        public Action<System.Windows.Point> StartPointSetAction;

        public Action<System.Windows.Point, System.Windows.Point> DebugStartAndMovePointAction;

        /// <summary>
        /// Notify subscribers about the touch down position in magic wand mode.
        /// </summary>
        public Action<System.Windows.Point> MagicWandImageTouchDownAction;

        protected const int StrokeThicknessChangeMoveAll = 2;

        protected bool moveAllShapes = false;

        ///<summary>Indivudual indicator of placeholder for new shape.</summary>
        protected const double UnscaledDrawingIndicatorThickness = 6;

        protected Rectangle drawingIndicator;
        protected System.Windows.Point? startPoint;

        private ZoneEditorDrawingMode drawingMode;

        protected bool placeGripsOnUpdate;

        static ZoneEditorControl()
        {
            shapeFactory[ZoneEditorDrawingMode.Rectangle] =
                (ic, ssa, ssma, sma) => new ImageUI.WpfControls.Shapes.Rectangle(ic, ssa, ssma, sma);
            shapeFactory[ZoneEditorDrawingMode.Ellipse] =
                (ic, ssa, ssma, sma) => new ImageUI.WpfControls.Shapes.Ellipse(ic, ssa, ssma, sma);
            shapeFactory[ZoneEditorDrawingMode.Polygon] =
                (ic, ssa, ssma, sma) => new ImageUI.WpfControls.Shapes.Polygon(ic, ssa, ssma, sma);
        }

        public ZoneEditorControl() : base()
        {
            InitializeComponent();
            image = zoneImage;
            grid = gridMain;
            canvas = canvasZones;
            viewbox = viewboxImage;
            translateTransformImage = imageTranslateTransform;
            translateTransformCanvas = canvasTranslateTransform;
            rotateTransformImage = imageRotateTransform;
            rotateTransformCanvas = canvasRotateTransform;
            scaleTransformImage = imageScaleTransform;
            scaleTransformCanvas = canvasScaleTransform;
            drawingIndicator = rectangleDrawingIndicator;
        }

        public bool MoveAllShapes
        {
            get { return moveAllShapes; }
            set
            {
                moveAllShapes = value;
                UnselectAllShapes();
                SetShapesVisibility(!moveAllShapes);
                // Move-all mode hides the shapes and thickens their strokes. Leaving the mode
                // restores both.
                Shapes.ForEach(x => x.StrokeThickener = moveAllShapes ? StrokeThicknessChangeMoveAll : 0);
                Redraw();
            }
        }

        public double DrawingIndicatorSize
        {
            get { return drawingIndicator.ActualWidth; }
            set
            {
                drawingIndicator.Width = value;
                drawingIndicator.Height = value;
                ShowDrawingIndicatorAtCenter(value);
            }
        }

        protected double ScreenInvariantDrawingIndicatorThickness
        {
            // Divides by the zoom so the outline always looks 6 screen pixels wide. At ScaleX 2 it
            // is 3 canvas units thick.
            get { return UnscaledDrawingIndicatorThickness / scaleTransformCanvas.ScaleX; }
        }

        protected bool IsPixelBasedDrawingActive
        {
            get { return drawingMode == ZoneEditorDrawingMode.Eraser || drawingMode == ZoneEditorDrawingMode.Pen; }
        }

        protected bool IsShapeBasedDrawingActive
        {
            get
            {
                return drawingMode == ZoneEditorDrawingMode.Rectangle || drawingMode == ZoneEditorDrawingMode.Ellipse ||
                       drawingMode == ZoneEditorDrawingMode.Polygon;
            }
        }

        protected ShapeBase SelectedShape
        {
            get
            {
                return shapes
                    .Where(x => x.Selected)
                    .FirstOrDefault();
            }
        }

        protected ShapeBase CreationShape
        {
            get
            {
                return shapes
                    .Where(x => x.Layout is ShapeCreationLayout)
                    .FirstOrDefault();
            }
        }

        protected System.Windows.Shapes.Line contourLine = new System.Windows.Shapes.Line
        {
            StrokeThickness = 2,
            Stroke = System.Windows.Media.Brushes.Lime
        };

        protected List<ShapeBase> shapes = new List<ShapeBase>();
        protected ZoneType currentZoneType = ZoneType.Matrix;


        /// <summary>
        /// SelectedShape is draggable even in mode ZoneEditorDrawingMode.Drag.
        /// </summary>
        protected bool AllowDragging
        {
            // Shape-level dragging and panning apply only in navigation mode and never while all
            // shapes are being moved.
            get { return drawingMode == ZoneEditorDrawingMode.Drag && !moveAllShapes; }
        }


        public ZoneEditorDrawingMode DrawingMode
        {
            get { return drawingMode; }
        }

        public void DeleteSelectedShape()
        {
            var selected = SelectedShape;
            if (selected == null) return;
            // The shape is taken out of the list before it is disposed of, so later loops never
            // see a disposed shape.
            shapes.Remove(selected);
            selected.Dispose();
        }

        public void DeleteAllShapes()
        {
            // Every shape is disposed of before the list is emptied.
            shapes.ForEach(x => x.Dispose());
            shapes.Clear();
        }

        public void AddRectangle(Rect rect, ZoneType zoneType)
        {
            var rectangle = new ImageUI.WpfControls.Shapes.Rectangle(this, OnShapeSelected, OnShapeStartMove,
                OnShapeMoving);

            rectangle.ChangeLayout(zoneType);
            rectangle.SetBoundingBox(rect);
            shapes.Add(rectangle);
        }

        public void AddEllipse(Rect rect, ZoneType zoneType)
        {
            var ellipse = new ImageUI.WpfControls.Shapes.Ellipse(this, OnShapeSelected, OnShapeStartMove, OnShapeMoving);

            ellipse.ChangeLayout(zoneType);
            ellipse.SetBoundingBox(rect);
            shapes.Add(ellipse);
        }

        public void AddPolygon(List<System.Windows.Point> pl, ZoneType zoneType)
        {
            var polygon = new ImageUI.WpfControls.Shapes.Polygon(this, OnShapeSelected, OnShapeStartMove,
                OnShapeMoving);

            polygon.ChangeLayout(zoneType);
            foreach (var p in pl)
            {
                polygon.AddPoint(p);
            }
            shapes.Add(polygon);
        }

        public void UnselectAllShapes()
        {
            OnShapeSelected(null);
        }

        public static ZoneType ZoneTypeFromShapeLayout(ShapeBase shape)
        {
            return shape.Layout is ShapeMaskLayout
                ? ZoneType.Mask
                : (shape.Layout is ShapeSecondaryLayout ? ZoneType.Secondary : ZoneType.Matrix);
        }

        protected bool OnShapeStartMove(System.Windows.Point p)
        {
            OnSetMovingStartPoint(p);
            // Returning false in move-all mode stops the shape from moving itself. The whole set
            // is moved through OnMove instead.
            return !MoveAllShapes;
        }

        protected bool OnShapeMoving(System.Windows.Point p)
        {
            if (MoveAllShapes)
            {
                OnMove(p);
            }

            // Same rule as OnShapeStartMove: the shape handles the move itself only outside
            // move-all mode.
            return !MoveAllShapes;
        }

        public bool MoveShapes(Vector shift)
        {
            var boundingBoxOfAllShapes = BoundingBoxOfAllShapes();

            if (!boundingBoxOfAllShapes.HasValue)
            {
                return false;
            }

            Vector shiftCorrection;
            // The correction is computed once, for the box around all shapes, and every shape gets
            // the same shift, so the shapes keep their positions relative to each other.
            shiftCorrection = KeepInBoundaries(shift,boundingBoxOfAllShapes.Value);

            foreach (ShapeBase shape in shapes)
            {
                Rect movedBoundingBox = shape.AddShiftToBoundingBox(shiftCorrection);
                shape.Move(movedBoundingBox);
            }

            return true;
        }

        protected Rect? BoundingBoxOfAllShapes()
        {
            double minx = double.MaxValue;
            double miny = double.MaxValue;
            double maxx = 0;
            double maxy = 0;

            foreach (ShapeBase shape in shapes)
            {
                // Every shape must have a bounding box at this point, because a null box throws.
                Rect bb = shape.BoundingBox.Value;
                minx = Math.Min(minx, bb.Left);
                miny = Math.Min(miny, bb.Top);
                maxx = Math.Max(maxx, bb.Right);
                maxy = Math.Max(maxy, bb.Bottom);
            }

            // With no shapes the maxima stay at 0, so null is returned and MoveShapes reports that
            // nothing moved.
            if (maxx == 0 || maxy == 0) return null;
            return new Rect(minx, miny, maxx - minx, maxy - miny);
        }

        /// <summary>
        /// ZoneEditorControl is in MoveAllShapes mode.
        /// </summary>
        /// <param name="currentPosition">Mouse position within ZoneEditorControl</param>
        protected void NotifyAllZonesMoved(System.Windows.Point currentPosition)
        {
            AllZonesMovingAction?.Invoke(currentPosition);
        }

        protected void SetShapesVisibility(bool visible)
        {
            foreach (var shape in shapes)
            {
                shape.Visible = visible;
            }
        }

        /// <summary>
        /// Called when a shape is selected or deselected (click on empty space of canvas).
        /// When some shapes is selected, all the other shapes are deselected.
        /// </summary>
        /// <param name="selected">Shape, which was Click-ed</param>
        protected void OnShapeSelected(ShapeBase selected)
        {
            // Every other shape records its start position before it is deselected. The selected
            // shape keeps its selection.
            foreach (var shape in shapes)
                // Do not unselect the just selected shape
                if (shape != selected)
                {
                    shape.PrepareStartPosition();
                    shape.Selected = false;
                }

            // A null argument only deselects everything, which is how UnselectAllShapes works.
            if (selected == null)
                return;

            selected.SetTop();

            ZoneType zt = ZoneTypeFromShapeLayout(selected);
            // Subscribers hear about a zone type only when selecting a shape actually changes it.
            if (zt == CurrentZoneType) return;

            currentZoneType = zt;
            ZoneTypeChangedAction?.Invoke(zt);
        }

        protected ShapeBase CreateNewShape()
        {
            if (!IsShapeBasedDrawingActive) return null;

            var newShape = shapeFactory[drawingMode](
                this,
                OnShapeSelected,
                OnShapeStartMove,
                OnShapeMoving);
            shapes.Add(newShape);

            return newShape;
        }

        /// <summary>
        /// ZoneEditorControl drawing mode controls actions done by user on the ZoneEditor main canvas. 
        /// </summary>
        /// <param name="mode">Drawing boundaries of process area.
        /// Removing and drawing of pixel-based mask used for exclusion of areas from edges detection.</param>
        public void SetDrawingMode(ZoneEditorDrawingMode mode)
        {
            // The mode is always stored. Selection is cleared and the indicator is hidden only
            // when the mode actually changes.
            var remainingInTheSameMode = DrawingMode == mode;
            drawingMode = mode;
            if (remainingInTheSameMode) return;
            UnselectAllShapes();
            drawingIndicator.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Used is ZoneEditorDrawingMode.Drag
        /// With "Dragging" behaviour is in variable startPoint
        /// Shapes not selected or selected and on "Move" gripper
        /// without IsMouseCaptured null == startShape.
        /// With "Panning" startPoint is null
        /// On the shape or selected shape but not on the "Move" gripper
        /// IsMouseCaptured == startShape.
        /// </summary>
        protected override void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Magic wand only reports the touch point. It captures nothing and starts no stroke or
            // shape.
            if (drawingMode == ZoneEditorDrawingMode.MagicWand)
            {
                MagicWandImageTouchDownAction?.Invoke(e.GetPosition(canvas));
                e.Handled = true;
                return;
            }

            // Capture keeps move and up events arriving even when the pointer leaves the image
            // during a drag.
            image.CaptureMouse();

            if (AllowDragging)
            {
                //Both cases:

                //GripHandle was Clicked
                //ShapeSelected was True
                //Mouse is not Captured
                //More info in ShapeBase: mouseDownGrip, mouseHandle, ShapeUpdatePositionFromHandle

                //not Grip, but Shape Clicked
                //Shape is Selected
                //Mouse is Captured, but does not matter because neither GripHadle is clicked nor a ShapeNotSelectedYet.

                //Image.MouseLeftButtonDown is neither panning nor dragging, if the shape is not selected,
                //so deselect
                base.image_MouseLeftButtonDown(sender, e);
                // In navigation mode a press on the image itself clears the selection after the
                // base class starts panning.
                UnselectAllShapes();
                return;
            }

            StartUserInteraction(e.GetPosition(canvas));
            image.InvalidateVisual();
        }

        /// <summary>
        /// See image_MouseLeftButtonDown Actions.
        /// </summary>
        protected override void image_TouchDown(object sender, TouchEventArgs e)
        {
            if (drawingMode == ZoneEditorDrawingMode.MagicWand)
            {
                MagicWandImageTouchDownAction?.Invoke(e.GetTouchPoint(canvas).Position);
                e.Handled = true;
                return;
            }

            image.CaptureTouch(e.TouchDevice);

            if (AllowDragging)
            {
                base.image_TouchDown(sender, e);
                UnselectAllShapes();
                return;
            }

            StartUserInteraction(e.GetTouchPoint(canvas).Position);
            image.InvalidateVisual();
        }

        private void StartUserInteraction(System.Windows.Point canvasPosition)
        {
            OnSetMovingStartPoint(ValidPoint(canvasPosition));

            contourLine.X1 = startPoint.Value.X;
            contourLine.Y1 = startPoint.Value.Y;
            contourLine.X2 = startPoint.Value.X;
            contourLine.Y2 = startPoint.Value.Y;

            if (moveAllShapes)
            {
                shapes.ForEach(x => x.PrepareStartPosition());
            }
            else if (IsPixelBasedDrawingActive)
            {
                // A zero-length segment is sent first, so a click without any movement still
                // paints one brush dot.
                var p = startPoint.Value.ToGdiPoint();

                NewPixelBasedStrokeDrawnAction?.Invoke(new DrawingLineInfo(
                        p.X, p.Y, p.X, p.Y, (int) DrawingIndicatorSize),
                    drawingMode == ZoneEditorDrawingMode.Eraser, currentZoneType);

                PrepareDrawingIndicator(startPoint.Value);
                drawingIndicator.Visibility = Visibility.Visible;
                UnselectAllShapes();
            }
            else
            {
                var selectedPolygon = SelectedShape as Polygon;
                Polygon polygon = null;
                // In Polygon mode, a click while a polygon is selected adds a vertex to that
                // polygon. Any other click starts a new one.
                if (selectedPolygon != null && drawingMode == ZoneEditorDrawingMode.Polygon)
                {
                    polygon = selectedPolygon;
                }
                else
                {
                    polygon = CreateNewShape() as Polygon;
                }

                // In Rectangle and Ellipse mode, CreateNewShape has already added a non-polygon
                // shape to the list, so the cast gives null here. That shape stays in the list as
                // the CreationShape, OnMove sizes it, and OnMoveEnd then keeps it or removes it.
                if (polygon == null)
                {
                    UnselectAllShapes();
                    return;
                }
                polygon.AddPoint(startPoint.Value);
                polygon.ChangeLayout(CurrentZoneType);
                polygon.Selected = true;
            }
        }

        /// <summary>
        /// See image_MouseLeftButtonUp Actions.
        /// </summary>
        protected override void image_TouchUp(object sender, TouchEventArgs e)
        {
            // Resetting touching before the base call lets the base class handle the release as
            // the end of a touch.
            touching = false;
            base.image_TouchUp(sender, e); //ScaleToFit etc

            if (sender is System.Windows.Controls.Image ic)
            {
                //Mouse.Captured = null
                if (e.TouchDevice.Captured == ic)
                {
                    ic.ReleaseTouchCapture(e.TouchDevice);
                }
            }

            OnMoveEnd();
        }

        /// <summary>
        /// Resizing shapes with grips by "scale".
        /// Scale not really effective, because "width"-means drawing points
        /// as rolling rather then as sliding into one direction.
        /// </summary>
        protected override void image_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            //1 = no scale change 
            if (!(e.DeltaManipulation.Scale.X == 1.0) && AllowDragging)
            {
                base.image_ManipulationDelta(sender, e);
                return;
            }

            //null is Panning
            if (startPoint == null) return;

            // Pixel drawing moves startPoint forward on every step, so it must add only the latest
            // delta. The other modes keep startPoint fixed, so they add the cumulative translation
            // measured from the original touch point.
            var offset =
                IsPixelBasedDrawingActive && drawingMode != ZoneEditorDrawingMode.Drag && !MoveAllShapes
                    ? new System.Windows.Point(e.DeltaManipulation.Translation.X,
                        e.DeltaManipulation.Translation.Y)
                    : new System.Windows.Point(e.CumulativeManipulation.Translation.X,
                        e.CumulativeManipulation.Translation.Y);

            // A zero offset would repeat the last point, so it is skipped.
            if (offset.X == 0 && offset.Y == 0) return;

            var newCurrent = new System.Windows.Point(startPoint.Value.X + offset.X, startPoint.Value.Y + offset.Y);
            ValidatePointAndMove(newCurrent);
        }

        /// <summary>
        /// Hide drawing placeholders.
        /// Add ZoneEditor diagonal contour line.
        /// </summary>
        protected override void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            base.UserControl_Loaded(sender, e);

            HideDrawingObjects();
            canvas.Children.Add(contourLine);
        }

        protected override void ResizeImage()
        {
            base.ResizeImage();
            // Resizing changes the zoom, so the indicator thickness and the grip positions both
            // need updating.
            placeGripsOnUpdate = true;
            drawingIndicator.StrokeThickness = ScreenInvariantDrawingIndicatorThickness;
        }

        protected override void AfterZoomShiftTriangleLeftButtonDown(Vector offset)
        {
            base.AfterZoomShiftTriangleLeftButtonDown(offset);
            ShowDrawingIndicatorAtCenter();
        }

        /// <summary>
        /// Call PlaceShapeGrips after all of the shapes are drawn.
        /// </summary>
        protected override void grid_LayoutUpdated(object sender, EventArgs e)
        {
            base.grid_LayoutUpdated(sender, e);
            // The flag is set by ResizeImage, so grips are placed once, after layout has produced
            // the new sizes, and not on every layout pass.
            if (placeGripsOnUpdate)
            {
                PlaceShapeGrips();
                placeGripsOnUpdate = false;
            }
        }

        /// <summary>
        /// Place selected shape grips
        /// Place shape grips based on the shape size
        /// Called within grid_LayoutUpdated.
        /// </summary>
        protected void PlaceShapeGrips()
        {
            shapes.ForEach(s =>
                s.PlaceGrips());
        }

        protected void HideDrawingObjects()
        {
            contourLine.Visibility = Visibility.Hidden;
            drawingIndicator.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Moving mouse pointer over image.
        /// Used mainly for drawing ROI.
        /// </summary>
        protected override void image_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            //!IsMouseCaptured Not on shape selected or on the shape selected but not on Move Grip
            //!=null Not Panning startPoint==null is Panning
            if (!AllowDragging && startPoint != null && e.LeftButton == MouseButtonState.Pressed)
            {
                ValidatePointAndMove(e.GetPosition(canvas));
            }
            else
            {
                base.image_MouseMove(sender, e);
            }
        }

        protected System.Windows.Point ValidatePointAndMove(System.Windows.Point uncheckedPoint)
        {
            var newCurrent = ValidPoint(uncheckedPoint);
            OnMove(newCurrent);
            return newCurrent;
        }

        /// <summary>
        /// Visually creates new shape.
        /// Notify listeners about new shape pixels in glass mask or exclusion mask.
        /// Cares also about contour lines.
        /// </summary>
        /// <param name="currentPoint">current mouse pointer position</param>
        protected void OnMove(System.Windows.Point currentPoint)
        {
            if (moveAllShapes)
            {
                // shift is not used here. Subscribers get only the current point.
                var shift = currentPoint - startPoint.Value;
                NotifyAllZonesMoved(currentPoint);
                return;
            }

            switch (drawingMode)
            {
                case ZoneEditorDrawingMode.ContourLines:
                    contourLine.Visibility = Visibility.Visible;
                    contourLine.X1 = startPoint.Value.X;
                    contourLine.Y1 = startPoint.Value.Y;
                    contourLine.X2 = currentPoint.X;
                    contourLine.Y2 = currentPoint.Y;
                    break;

                case ZoneEditorDrawingMode.Pen:
                case ZoneEditorDrawingMode.Eraser:
                    NewPixelBasedStrokeDrawnAction?.Invoke(new DrawingLineInfo(
                            (int) startPoint.Value.X, (int) startPoint.Value.Y, (int) currentPoint.X, (int) currentPoint.Y,
                            (int) DrawingIndicatorSize),
                        drawingMode == ZoneEditorDrawingMode.Eraser, currentZoneType);
                    // Each reported segment starts where the previous one ended. For example,
                    // moves to (10,10) and then (14,12) are reported as segments (s→10,10) and
                    // then (10,10→14,12), which gives a continuous stroke with no overlap.
                    startPoint = currentPoint;
                    PrepareDrawingIndicator(currentPoint);
                    break;

                case ZoneEditorDrawingMode.Rectangle:
                case ZoneEditorDrawingMode.Ellipse:
                    var rectangleBasedShape = CreationShape as RectangleBasedShape;
                    if (rectangleBasedShape == null) return;

                    // The creation shape is made visible only once the pointer moves. Its box
                    // always has a non-negative width and height, whichever way the drag goes.
                    rectangleBasedShape.Shape.Visibility = Visibility.Visible;
                    rectangleBasedShape.SetBoundingBox(new Rect(Math.Min(startPoint.Value.X, currentPoint.X),
                        Math.Min(startPoint.Value.Y, currentPoint.Y),
                        Math.Abs(startPoint.Value.X - currentPoint.X), Math.Abs(startPoint.Value.Y - currentPoint.Y)));
                    break;

                    //ZoneEditorDrawing.Polygon trigger is handled in touch/click (when polygon shape is instantiated) and touchpoint/mouse up
                    //(as stopping trigger, when user creates Polygon using gripper "Add", where under mouse/fingertip is also the MoveGripper ).
            }
        }

        protected void OnSetMovingStartPoint(System.Windows.Point startPoint)
        {
            this.startPoint = startPoint;
            StartPointSetAction?.Invoke(startPoint);
        }

        protected void SetShapePosition(System.Windows.Shapes.Shape shape, double left, double top, double width,
            double height)
        {
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            shape.Width = width;
            shape.Height = height;
        }

        protected void PrepareDrawingIndicator(System.Windows.Point p, double? radius = null)
        {
            // Shifts by the radius so the indicator is centred on p. A size of 20 at (100,50) puts
            // its top-left corner at (90,40).
            double r = radius ?? DrawingIndicatorSize / 2;
            Canvas.SetLeft(drawingIndicator, p.X - r);
            Canvas.SetTop(drawingIndicator, p.Y - r);
            drawingIndicator.StrokeThickness = ScreenInvariantDrawingIndicatorThickness;
        }

        protected void ShowDrawingIndicatorAtCenter(double? size = null)
        {
            // A null size gives a null radius, so PrepareDrawingIndicator falls back to half the
            // current indicator size.
            double? radius = size / 2;
            PrepareDrawingIndicator(ControlCenterImage, radius);
            drawingIndicator.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Finish drawing the ZoneEditor's diagonal contour line.
        /// </summary>
        protected override void image_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.image_MouseLeftButtonUp(sender, e);

            if (sender is System.Windows.Controls.Image ic)
            {
                //Mouse.Captured = null
                if (e.MouseDevice.Captured == ic)
                {
                    ic.ReleaseMouseCapture();
                }
            }

            OnMoveEnd();
        }

        protected void OnMoveEnd()
        {
            HideDrawingObjects();
            // Clearing startPoint makes later moves fall through to the base behaviour until the
            // next press.
            startPoint = null;

            switch (drawingMode)
            {
                case ZoneEditorDrawingMode.Pen:
                case ZoneEditorDrawingMode.Eraser:
                    PixelBasedDrawingFinishedAction?.Invoke();
                    break;

                case ZoneEditorDrawingMode.Rectangle:
                case ZoneEditorDrawingMode.Ellipse:

                    var us = CreationShape as RectangleBasedShape;
                    if (us == null) return;

                    // A press and release without dragging leaves a degenerate shape, which is
                    // removed and disposed of.
                    if (!us.IsValidShape) //shape is too small, because user did not drag mouse/touchPoint
                    {
                        //touchdown and touchup with no move inbetween - removing it
                        shapes.Remove(us);
                        us.Dispose();
                        return;
                    }

                    // The layout is applied only once the shape is kept, using the zone type that
                    // is current at release.
                    us.ChangeLayout(CurrentZoneType);
                    us.Selected = true;
                    PlaceShapeGrips();
                    break;

                    //ZoneEditorDrawing.Polygon trigger is handled in touch/click (when polygon shape is instantiated) and touchpoint/mouse up
                    //(as stopping trigger, when user creates Polygon using gripper "Add", where under mouse/fingertip is also the MoveGripper ).
                case ZoneEditorDrawingMode.Polygon:
                case ZoneEditorDrawingMode.MagicWand:
                case ZoneEditorDrawingMode.Drag:
                    break;

                // ContourLine and any other unlisted mode end up here. Outside move-all mode the
                // drawn line is reported as an edge.
                default:

                    if (moveAllShapes)
                    {
                        break;
                    }
                    else
                    {
                        NewEdgeDrawnAction?.Invoke(new LineStruct((int) contourLine.X1, (int) contourLine.Y1,
                            (int) contourLine.X2, (int) contourLine.Y2));
                    }

                    break;
            }
        }

        /// <summary>
        /// Clamps to the image's pixel range. With an ActualWidth of 640, x = -5 becomes 0 and x =
        /// 700 becomes 639.
        /// </summary>
        protected System.Windows.Point ValidPoint(System.Windows.Point point)
        {
            return new System.Windows.Point(Math.Max(0, Math.Min(image.ActualWidth - 1, point.X)),
                Math.Max(0, Math.Min(image.ActualHeight - 1, point.Y)));
        }
    }
}

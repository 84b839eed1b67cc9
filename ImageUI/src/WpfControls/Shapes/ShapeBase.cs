/*
 * Wraps a WPF shape placed on an image control's canvas and turns left-button drags into moves.
 * Button-down captures the mouse, snapshots the bounding box and asks the start-move callback
 * whether to select the shape and place grips. While the mouse is captured, each move asks the
 * moving callback and, on true, moves by the offset from the press point; button-up releases the
 * capture. Stroke thickness is recomputed from the canvas scaling on every layout update, and
 * grips live in a keyed collection shown only while selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using TubeContracts.Enums;
using TubeContracts.Pattern;

namespace ImageUI.WpfControls.Shapes
{
    public abstract class ShapeBase : Disposable
    {
        /// <summary>
        /// The handlers are attached before the shape is added to the canvas, so the first layout
        /// pass already runs SuppressScaling.
        /// </summary>
        public ShapeBase(Shape shape, 
                         ImageControl imageControl, 
                         Action<ShapeBase> shapeSelectedAction, 
                         Func<Point, bool> shapeStartMoveAction,
                         Func<Point, bool> shapeMovingAction)
        {
            this.shape = shape;
            this.imageControl = imageControl;
            ShapeSelectedAction = shapeSelectedAction;
            ShapeStartMoveAction = shapeStartMoveAction;
            ShapeMovingAction = shapeMovingAction;
            ApplyLayout(LayoutCreation);
            shape.Visibility = Visibility.Visible;
            shape.MouseLeftButtonDown += Shape_MouseLeftButtonDown;
            shape.MouseMove += Shape_MouseMove;
            shape.MouseLeftButtonUp += Shape_MouseLeftButtonUp;
            shape.LayoutUpdated += Shape_LayoutUpdated;
            imageControl.Canvas.Children.Add(shape);
        }

        public Shape Shape => shape;
     
        public IShapeLayout Layout
        {
            get => layout;
            set => ApplyLayout(value);
        }


        public bool Visible
        {
            get => shape.Visibility == Visibility.Visible;
            set => shape.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// A key that is already present is left alone and false is returned. A new grip reports
        /// center moves to OnGripCenterChanged and carries its key in Tag.
        /// </summary>
        protected virtual bool AddNewGrip(object key)
        {
            if (grips.ContainsKey(key))
            {
                return false;
            }
            grips.Add(key, new Grip(imageControl)
            {
                CenterPositionChanged = OnGripCenterChanged,
                Tag = key
            });
            return true;
        }

        protected virtual void OnGripCenterChanged(Grip sender, Point center)
        {}

        protected void ApplyLayout(IShapeLayout newLayout)
        {
            layout = newLayout;
            shape.Stroke = layout.Stroke;
            shape.StrokeThickness = layout.StrokeThickness;
            shape.Fill = layout.Fill;
            shape.Opacity = layout.Opacity;
        }

        protected void Shape_LayoutUpdated(object sender, EventArgs e)
        {
            SuppressScaling();
        }

        public int StrokeThickener { get; set; }

        public void ChangeLayout(ZoneType zoneType)
        {
            // Only Secondary, Mask and Matrix have entries in Layouts; any other zone type makes
            // the dictionary indexer throw KeyNotFoundException.
            ApplyLayout(Layouts[zoneType]);
        }

        protected static readonly ShapeCreationLayout LayoutCreation = new ShapeCreationLayout();

        /// <summary>
        /// This dictionary is static and shared by every instance, so a change to it affects all
        /// shapes.
        /// </summary>
        protected static IDictionary<ZoneType, IShapeLayout> Layouts = new Dictionary<ZoneType, IShapeLayout>
        {
             [ZoneType.Secondary] = new ShapeSecondaryLayout(),
             [ZoneType.Mask] = new ShapeMaskLayout(),
             [ZoneType.Matrix] = new ShapeMatrixLayout()

        };

        public virtual void PlaceGrips(){}

        public readonly ImageControl imageControl;
        public readonly Action<ShapeBase> ShapeSelectedAction;
        public readonly Func<Point, bool> ShapeStartMoveAction;
        public readonly Func<Point, bool> ShapeMovingAction;
        protected IShapeLayout layout;
        protected Point startPointMove;

        /// <summary>
        /// Removing and re-adding puts the shape last among the canvas children, so it renders
        /// above siblings of equal z-index. Grips are raised afterwards so they stay above the
        /// shape.
        /// </summary>
        public void SetTop()
        {
            imageControl.Canvas.Children.Remove(shape);
            imageControl.Canvas.Children.Add(shape);
            foreach(var item in grips)
            {
                item.Value.SetTop();
            }
        }

        /// <summary>
        /// Removes the shape and its grips from the canvas and detaches the handlers attached in
        /// the constructor. The disposed flag is set even when disposing is false, so a later call
        /// does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    imageControl.Canvas.Children.Remove(shape);
                    RemoveGrips();
                    shape.MouseLeftButtonDown -= Shape_MouseLeftButtonDown;
                    shape.MouseMove -= Shape_MouseMove;
                    shape.MouseLeftButtonUp -= Shape_MouseLeftButtonUp;
                    shape.LayoutUpdated -= Shape_LayoutUpdated;
                }
            }
            disposed = true;
        }

        protected void RemoveGrips()
        {
            foreach(var item in grips)
            {
                item.Value.RemoveFromCanvas();
            }
        }

        protected void SuppressScaling()
        {
            double scale = imageControl.GridToCanvasScaling.X;
            // Only the X scaling is used. Example: layout thickness 2, StrokeThickener 1 and a
            // scaling of 3 give 1.0, so the stroke shrinks as the scaling grows.
            shape.StrokeThickness = (layout.StrokeThickness + StrokeThickener) / scale;
        }

        protected virtual void Shape_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if(!shape.IsMouseCaptured)
            {
                return;
            }
            shape.ReleaseMouseCapture();
         }

        protected virtual void Shape_MouseMove(object sender, MouseEventArgs e)
        {
            if(!shape.IsMouseCaptured)
            {
                return;
            }
            // The callback gets the canvas position; a null callback or a false result leaves the
            // shape where it is.
            bool? moveShape = ShapeMovingAction?.Invoke(e.GetPosition(imageControl.Canvas));
            if(moveShape.HasValue && moveShape.Value)
            {
                // The offset is measured in the shape's own coordinates from the press point
                // stored at button-down.
                Vector shapeOffset = e.GetPosition(shape) - startPointMove;
                Move(shapeOffset);
            }
        }

        protected virtual void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing first keeps MouseMove and MouseLeftButtonUp coming to this shape even
            // after the pointer leaves it. The snapshot from PrepareStartPosition is the base for
            // AddShiftToBoundingBox and IsValidShift.
            shape.CaptureMouse();
            startPointMove = e.GetPosition(shape);
            PrepareStartPosition();
            bool? moveShape = ShapeStartMoveAction?.Invoke(e.GetPosition(imageControl.Canvas));
            if(moveShape.HasValue && moveShape.Value)
            {
                Selected = true;
                PlaceGrips();
            }
        }

        public abstract Vector Move(Vector shapeOffset);

        public abstract void Move(Rect newBoundingBox);

        protected void SetGripVisibility(bool visible)
        {
            foreach(var item in grips)
            {
                item.Value.Visible = visible;
            }
        }

        public virtual void PrepareStartPosition()
        {
            // Without a valid bounding box the previous snapshot is kept, so later shift
            // calculations use the last valid box.
            if (BoundingBox == null)
            {
                return;
            }
            boundingBoxBeforeMove = BoundingBox.Value;
        }

        /// <summary>
        /// Size is kept and only the snapshot's position is offset; for example, a snapshot at
        /// (10,20) with shift (5,-3) gives (15,17).
        /// </summary>
        public Rect AddShiftToBoundingBox(Vector shift)
        {
            return new Rect(boundingBoxBeforeMove.Left + shift.X, boundingBoxBeforeMove.Top + shift.Y, boundingBoxBeforeMove.Width, boundingBoxBeforeMove.Height);
        }

        public abstract bool IsValidShape
        {
            get;
        }
        
        /// <summary>
        /// Canvas.GetLeft and GetTop return NaN for a shape that was never positioned, and
        /// ActualWidth and ActualHeight are zero before layout, so both cases give null here.
        /// </summary>
        public virtual Rect? BoundingBox => GetValidRectangle(Canvas.GetLeft(shape), Canvas.GetTop(shape), shape.ActualWidth, shape.ActualHeight);

        public virtual bool Selected
        {
            get => selected;
            set
            {
                // ShapeSelectedAction fires only on the change from unselected to selected. Grip
                // visibility is updated on every set.
                bool wasUnselected = !this.selected;
                selected = value;
                if(wasUnselected && selected)
                {
                    ShapeSelectedAction?.Invoke(this);
                }
                SetGripVisibility(selected);
            }
        }    
   
        protected GripCollection<object, Grip> grips = new GripCollection<object, Grip>();

        protected Rect boundingBoxBeforeMove;
        protected Shape shape;
        private bool selected;

        public bool IsValidShift(Vector shift)
        {
            // The shifted snapshot must lie entirely within the canvas's actual size. Touching an
            // edge is allowed; for example, a right edge exactly equal to ActualWidth passes.
            Rect movedBoundingBox = new Rect(boundingBoxBeforeMove.Left + shift.X, boundingBoxBeforeMove.Top + shift.Y, boundingBoxBeforeMove.Width, boundingBoxBeforeMove.Height);
            Canvas canvas = imageControl.Canvas;
            if (movedBoundingBox.Left < 0) 
            {
                return false;
            }
            if (movedBoundingBox.Top < 0) 
            {
                return false;
            }
            if(movedBoundingBox.Right > canvas.ActualWidth)
            {
                return false;
            }
            if(movedBoundingBox.Bottom > canvas.ActualHeight)
            {
                return false;
            }
            return true;
        }
        
        protected Rect? GetValidRectangle(double left, double top, double width, double height)
        {
            if(double.IsNaN(left) || double.IsNaN(top) || double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
            {
                return null;
            }
            return new Rect(left, top, width, height);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// View of an image with a canvas of the same size over it, so canvas coordinates are image
    /// coordinates. The image is fitted into the control; the wheel, a pinch or ZoomToRectangle zoom
    /// it, dragging the image, a touch or the triangles at the edges beyond which more of the image
    /// lies move it. The derived control (or its XAML) supplies the elements: grid is the control
    /// area holding viewbox, which fits the image and the canvas; both carry the translate, scale
    /// and rotate transforms, applied in this order.
    /// </summary>
    public class ImageControl : UserControl
    {
        /// <summary>
        /// Each wheel step multiplies or divides the zoom by this factor.
        /// </summary>
        public const double ZoomStep = 1.5;

        public const double MaximumZoom = 32;

        protected const double ShiftTriangleSize = 20;

        protected Image image;
        protected Grid grid;
        protected Canvas canvas;
        protected Viewbox viewbox;
        protected TranslateTransform translateTransformImage, translateTransformCanvas;
        protected RotateTransform rotateTransformImage, rotateTransformCanvas;
        protected ScaleTransform scaleTransformImage, scaleTransformCanvas;

        /// <summary>
        /// True from touch down to touch up on the image; meanwhile the manipulation moves the
        /// view, and the mouse events WPF makes from the touch do not.
        /// </summary>
        protected bool touching;

        /// <summary>
        /// Zoom on top of the fitted image: 1 shows all of it.
        /// </summary>
        protected double zoom = 1;

        /// <summary>
        /// Centre of the view in canvas coordinates; null for the centre of the image.
        /// </summary>
        protected Point? viewCenter;

        private Point? panStart;
        private Point panStartViewCenter;
        private GeneralTransform panGridToCanvas;
        private Size canvasSize;

        /// <summary>
        /// Top, right, bottom and left edge of the control.
        /// </summary>
        private readonly System.Windows.Shapes.Polygon[] shiftTriangles = new System.Windows.Shapes.Polygon[4];
        private static readonly Vector[] ShiftDirections = { new Vector(0, -1), new Vector(1, 0), new Vector(0, 1), new Vector(-1, 0) };

        public ImageControl()
        {
            // Keyboard focus moves into the control on a click (grid_MouseDown), so a window
            // around it sees the focus inside.
            Focusable = true;
            Loaded += UserControl_Loaded;
            SizeChanged += (sender, e) => ResizeImage();
        }

        public Canvas Canvas => canvas;

        /// <summary>
        /// Screen units per canvas unit along each axis of the canvas: the fitting of the image
        /// and the zoom. Before the first layout it is 1.
        /// </summary>
        public Vector GridToCanvasScaling
        {
            get
            {
                var transform = canvas.TransformToAncestor(grid);
                var origin = transform.Transform(new Point());
                var x = (transform.Transform(new Point(1, 0)) - origin).Length;
                var y = (transform.Transform(new Point(0, 1)) - origin).Length;
                return x > 0 && y > 0 ? new Vector(x, y) : new Vector(1, 1);
            }
        }

        /// <summary>
        /// The point of the image in the centre of the control.
        /// </summary>
        protected Point ControlCenterImage => viewCenter ?? new Point(canvas.ActualWidth / 2, canvas.ActualHeight / 2);

        /// <summary>
        /// The part of the image in view, in canvas coordinates.
        /// </summary>
        protected Rect VisibleRectangle
        {
            get
            {
                var size = canvas.ActualSize().Multiply(1 / zoom);
                var center = ControlCenterImage;
                return new Rect(new Point(center.X - size.Width / 2, center.Y - size.Height / 2), size);
            }
        }

        /// <summary>
        /// Keeps the zoom between the fitted image and MaximumZoom and the view on the image, and
        /// applies both to the transforms of image and canvas.
        /// </summary>
        public void Redraw()
        {
            var size = canvas.ActualSize();
            zoom = Math.Max(1, Math.Min(MaximumZoom, zoom));
            var center = ControlCenterImage;
            double halfWidth = size.Width / zoom / 2, halfHeight = size.Height / zoom / 2;
            center = new Point(Math.Max(halfWidth, Math.Min(size.Width - halfWidth, center.X)),
                Math.Max(halfHeight, Math.Min(size.Height - halfHeight, center.Y)));
            if (size.Width > 0 && size.Height > 0)
            {
                viewCenter = center;
            }

            // The scale acts around the top-left corner, so the translation puts the view's
            // centre at half the size before scaling: e.g. zoom 2 around (300, 200) of 400 x 300
            // translates by (-200, -125).
            foreach (var translate in new[] { translateTransformImage, translateTransformCanvas })
            {
                translate.X = halfWidth - center.X;
                translate.Y = halfHeight - center.Y;
            }
            foreach (var scale in new[] { scaleTransformImage, scaleTransformCanvas })
            {
                scale.ScaleX = zoom;
                scale.ScaleY = zoom;
            }
            foreach (var rotate in new[] { rotateTransformImage, rotateTransformCanvas })
            {
                rotate.CenterX = size.Width / 2;
                rotate.CenterY = size.Height / 2;
            }
            UpdateShiftTriangles();
        }

        /// <summary>
        /// Zooms so that the rectangle (canvas coordinates) fills the control in its longer
        /// direction, centred on it.
        /// </summary>
        protected void ZoomToRectangle(Rect rectangle)
        {
            grid.UpdateLayout();
            zoom = Math.Min(canvas.ActualWidth / rectangle.Width, canvas.ActualHeight / rectangle.Height);
            viewCenter = GraphicCalculationsWpf.GetCenterOfRectangle(rectangle);
            Redraw();
        }

        /// <summary>
        /// The part of the shift that keeps the bounding box on the image.
        /// </summary>
        protected Vector KeepInBoundaries(Vector shift, Rect boundingBox)
        {
            return GraphicCalculationsWpf.KeepRectInsideBoundaries(boundingBox, canvas.ActualSize(), shift);
        }

        /// <summary>
        /// Zooms by the factor and keeps the point (canvas coordinates) where it is on the screen.
        /// </summary>
        protected void ZoomAt(Point point, double factor)
        {
            double newZoom = Math.Max(1, Math.Min(MaximumZoom, zoom * factor));
            viewCenter = point + (ControlCenterImage - point) * (zoom / newZoom);
            zoom = newZoom;
            Redraw();
        }

        protected virtual void ResizeImage()
        {
            Redraw();
        }

        /// <summary>
        /// Called after a shift triangle moved the view by the offset (canvas coordinates).
        /// </summary>
        protected virtual void AfterZoomShiftTriangleLeftButtonDown(Vector offset)
        {
        }

        protected virtual void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            grid.ClipToBounds = true;
            AddShiftTriangles();
            Redraw();
        }

        /// <summary>
        /// A new image of another size keeps the zoom; the view is brought back onto it.
        /// </summary>
        protected virtual void grid_LayoutUpdated(object sender, EventArgs e)
        {
            if (canvas.ActualSize() == canvasSize)
            {
                return;
            }
            canvasSize = canvas.ActualSize();
            Redraw();
        }

        protected virtual void grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            ZoomAt(e.GetPosition(canvas), e.Delta > 0 ? ZoomStep : 1 / ZoomStep);
            e.Handled = true;
        }

        protected virtual void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
        }

        /// <summary>
        /// Starts dragging the image. The mapping from the control to the canvas is kept from
        /// here, as the canvas moves with the drag.
        /// </summary>
        protected virtual void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (touching)
            {
                return;
            }
            image.CaptureMouse();
            panStart = e.GetPosition(grid);
            panStartViewCenter = ControlCenterImage;
            panGridToCanvas = grid.TransformToDescendant(canvas);
        }

        protected virtual void image_MouseMove(object sender, MouseEventArgs e)
        {
            if (panStart == null || touching || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var moved = panGridToCanvas.Transform(e.GetPosition(grid)) - panGridToCanvas.Transform(panStart.Value);
            viewCenter = panStartViewCenter - moved;
            Redraw();
        }

        protected virtual void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            panStart = null;
            image.ReleaseMouseCapture();
        }

        protected virtual void image_TouchDown(object sender, TouchEventArgs e)
        {
            touching = true;
            image.CaptureTouch(e.TouchDevice);
        }

        protected virtual void image_TouchUp(object sender, TouchEventArgs e)
        {
            touching = false;
            image.ReleaseTouchCapture(e.TouchDevice);
        }

        /// <summary>
        /// Moves and pinch-zooms the view with the fingers. The manipulation is measured on the
        /// image, which moves with the fingers, so each step's translation is in canvas
        /// coordinates from where the image now is.
        /// </summary>
        protected virtual void image_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            viewCenter = ControlCenterImage - e.DeltaManipulation.Translation;
            ZoomAt(e.ManipulationOrigin, e.DeltaManipulation.Scale.X);
            e.Handled = true;
        }

        private void AddShiftTriangles()
        {
            if (shiftTriangles[0] != null)
            {
                return;
            }
            var points = new[] { "0,1 1,0 2,1", "0,0 1,1 0,2", "0,0 1,1 2,0", "1,0 0,1 1,2" };
            for (int i = 0; i < shiftTriangles.Length; i++)
            {
                var direction = ShiftDirections[i];
                var triangle = new System.Windows.Shapes.Polygon
                {
                    Points = PointCollection.Parse(points[i]),
                    Fill = new SolidColorBrush(Color.FromArgb(160, 211, 211, 211)),
                    Stroke = Brushes.DimGray,
                    Width = ShiftTriangleSize * (direction.X == 0 ? 2 : 1),
                    Height = ShiftTriangleSize * (direction.Y == 0 ? 2 : 1),
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = direction.X < 0 ? HorizontalAlignment.Left : direction.X > 0 ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                    VerticalAlignment = direction.Y < 0 ? VerticalAlignment.Top : direction.Y > 0 ? VerticalAlignment.Bottom : VerticalAlignment.Center,
                    Visibility = Visibility.Hidden
                };
                triangle.MouseLeftButtonDown += (sender, e) =>
                {
                    e.Handled = true;
                    ShiftView(direction);
                };
                shiftTriangles[i] = triangle;
                grid.Children.Add(triangle);
            }
            UpdateShiftTriangles();
        }

        /// <summary>
        /// Moves the view by half of it towards the edge of the control in the direction.
        /// </summary>
        private void ShiftView(Vector screenDirection)
        {
            var direction = ToCanvasDirection(screenDirection);
            var visible = VisibleRectangle;
            var before = ControlCenterImage;
            viewCenter = before + new Vector(direction.X * visible.Width / 2, direction.Y * visible.Height / 2);
            Redraw();
            AfterZoomShiftTriangleLeftButtonDown(ControlCenterImage - before);
        }

        /// <summary>
        /// A triangle shows where more of the image lies beyond that edge of the control.
        /// </summary>
        private void UpdateShiftTriangles()
        {
            if (shiftTriangles[0] == null)
            {
                return;
            }
            var visible = VisibleRectangle;
            const double tolerance = 0.5;
            for (int i = 0; i < shiftTriangles.Length; i++)
            {
                var direction = ToCanvasDirection(ShiftDirections[i]);
                bool more = (direction.X < -tolerance && visible.Left > tolerance)
                    || (direction.X > tolerance && visible.Right < canvas.ActualWidth - tolerance)
                    || (direction.Y < -tolerance && visible.Top > tolerance)
                    || (direction.Y > tolerance && visible.Bottom < canvas.ActualHeight - tolerance);
                shiftTriangles[i].Visibility = more ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// A direction on the screen as a unit direction on the canvas, through the rotation.
        /// </summary>
        private Vector ToCanvasDirection(Vector screenDirection)
        {
            var rotation = new Matrix();
            rotation.Rotate(-rotateTransformCanvas.Angle);
            var direction = rotation.Transform(screenDirection);
            direction.Normalize();
            return direction;
        }
    }
}

/*
 * Lets the user pick a zoomed region of an image by dragging and resizing a rectangle over a
 * canvas fitted to the image's aspect ratio. Mouse drags and MoveRectangle shift the rectangle and
 * report the change at once. Zoom resizes it and defers the report until the next layout pass,
 * when the actual sizes reflect the new size. Reports go through OnRectangleChanged as the
 * rectangle's position relative to the canvas plus a zoom factor. SetRectangle places the
 * rectangle without reporting anything.
 */
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// Interaction logic for ZoomPanel.xaml
    /// </summary>
    public partial class ZoomPanel : UserControl
    {
        private Point movingRectangleMouseStartPosition = new Point();
        private double aspectRatio = 1.0;
        private Rotation4 rotation;
        /// <summary>
        /// Set by Zoom and cleared in Grid_LayoutUpdated, which then fires the change callback once
        /// the new size has been laid out.
        /// </summary>
        private bool rectangleChangedActionPending = false;

        public ZoomPanel() : base()
        {
            InitializeComponent();
        }

        public double ZoomStep { get; set; }

        public double MaximumZoomFactor { get; set; }

        public double MaximumControlExtent { get; set; }

        public double AspectRatio
        {
            get { return aspectRatio; }
            set { aspectRatio = value; }
        }

        public Action<RectangleChangedArguments> OnRectangleChanged { get; set; }

        public Rotation4 Rotation
        {
            get { return rotation; }
            set 
            {
                rotation = value;
                ApplyRotation();
            }
        }

        /// <summary>
        /// Uses ActualWidth and ActualHeight, so it lags a newly set Width or Height until the next
        /// layout pass.
        /// </summary>
        private Rect CurrentRectangle
        {
            get
            {
                return new Rect(Canvas.GetLeft(movingRectangle), Canvas.GetTop(movingRectangle), movingRectangle.ActualWidth, movingRectangle.ActualHeight);
            }
        }

        #region external actions
        public void MoveRectangle(Vector offset)
        {
            var currentRectangle = CurrentRectangle;
            // Only the X and Y of the returned rectangle are applied; the size stays as it is.
            var targetRectangle = canvas.GetValidTargetPosition(currentRectangle, offset);
            Canvas.SetLeft(movingRectangle, targetRectangle.X);
            Canvas.SetTop(movingRectangle, targetRectangle.Y);
            FireRectangleChangedAction(targetRectangle);
        }

        /// <summary>
        /// null fills the canvas, true multiplies the rectangle's size by ZoomStep, and false
        /// multiplies it by the inverse of ZoomStep.
        /// </summary>
        public void Zoom(bool? zoomIn)
        {
            if (zoomIn == null)
                NoZoom();
            else if ((bool)zoomIn)
                ScaleRectangle(ZoomStep);
            else
                ScaleRectangle(1 / ZoomStep);
            rectangleChangedActionPending = true;
        }

        public void SetRectangle(Rect rectangle)
        {
            SetRectangle(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
        }

        public void SetRectangle(double zoomFactor, Point relativeTopLeft, double aspectRatio)
        {
            // Converts to canvas coordinates with MaximumControlExtent, then places the rectangle
            // without firing the callback.
            var absRec = GraphicCalculationsWpf.GetAbsoluteRectangle(zoomFactor, relativeTopLeft, MaximumControlExtent, aspectRatio);
            SetRectangle(absRec);
        }

        private void SetRectangle(double left, double top, double width, double height)
        {
            Canvas.SetLeft(movingRectangle, left);
            Canvas.SetTop(movingRectangle, top);
            movingRectangle.Width = width;
            movingRectangle.Height = height;
        }
        #endregion

        #region rectangle manipulation internal

        /// <summary>
        /// Scales around the rectangle's center. Example: canvas width 800, MaximumZoomFactor 4,
        /// current width 300 and factor 0.5 give a new width of 150. Since 800/150 is about 5.3,
        /// which is above 4, the factor becomes (800/4)/300, so the width becomes 200.
        /// </summary>
        private void ScaleRectangle(double factor)
        {
            var currentRectangle = CurrentRectangle;
            var center = GraphicCalculationsWpf.GetCenterOfRectangle(currentRectangle);
            var newSize = currentRectangle.Size.Multiply(factor);
            if (canvas.ActualWidth / newSize.Width > MaximumZoomFactor)
            {
                var scaleFactor = (canvas.ActualWidth / MaximumZoomFactor) / currentRectangle.Width;
    
                newSize = currentRectangle.Size.Multiply(scaleFactor);
            }
            // A size reaching the canvas in either direction means no zoom. Otherwise the centered
            // top-left is clamped between 0 and the canvas size minus the new size, so the
            // rectangle stays fully inside.
            if (newSize.Width >= canvas.ActualWidth || newSize.Height >= canvas.ActualHeight)
            {
                NoZoom();
                return;
            }
            else
                SetRectangle(
                    Math.Max(0, Math.Min(canvas.ActualWidth - newSize.Width, center.X - newSize.Width / 2.0)),
                    Math.Max(0, Math.Min(canvas.ActualHeight - newSize.Height, center.Y - newSize.Height / 2.0)), 
                    newSize.Width, 
                    newSize.Height);
        }

        private void NoZoom()
        {
            SetRectangle(0, 0, canvas.ActualWidth, canvas.ActualHeight);
        }

        private void ApplyRotation()
        {
            canvasRotateTransform.Angle = rotation.ToDegrees();
        }
        #endregion

        private void FireRectangleChangedAction(Rect rectangle)
        {
            var relPart = rectangle.MakeRelative(canvas.ActualSize());
            // The zoom factor is the canvas width over the rectangle width: a 200-wide rectangle
            // on an 800-wide canvas gives 4, and the full canvas gives 1.
            RectangleChangedArguments args = new RectangleChangedArguments(relPart, canvas.ActualWidth/rectangle.Width);
            OnRectangleChanged?.Invoke(args);
        }

        public class RectangleChangedArguments
        {
            public readonly Rect RelativePosition;
            public readonly double ZoomFactor;

            public RectangleChangedArguments(Rect relativePosition, double zoomFactor)
            {
                this.RelativePosition = relativePosition;
                this.ZoomFactor = zoomFactor;
            }
        }

        #region event handlers
        private  void movingRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            movingRectangle.CaptureMouse();
            movingRectangleMouseStartPosition = e.GetPosition(movingRectangle);
        }

        private  void movingRectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!movingRectangle.IsMouseCaptured || e.LeftButton == MouseButtonState.Released)
                return;
            // Both points are in the rectangle's own coordinates, so the difference is how far the
            // pointer has drifted from the grab point. Moving by it puts the grab point back under
            // the pointer.
            var newPos = e.GetPosition(movingRectangle);
            var vect = newPos - movingRectangleMouseStartPosition;
            MoveRectangle(vect);
        }

        private  void movingRectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            movingRectangle.ReleaseMouseCapture();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //adapt canvas to the aspect ratio of the image

            var newCanvasWidth = grid.ActualWidth;
            var newCanvasHeight = grid.ActualHeight;
            // Fits the canvas inside the grid. A wide image keeps the grid width, so width 600
            // with ratio 1.5 gives height 400. A tall image keeps the grid height and derives the
            // width.
            if (aspectRatio > 1)
                newCanvasHeight = grid.ActualWidth/ aspectRatio;
            else if (aspectRatio < 1)
                newCanvasWidth = grid.ActualHeight * aspectRatio;

            canvas.Width = newCanvasWidth;
            canvas.Height = newCanvasHeight;
        }

        private void Grid_LayoutUpdated(object sender, EventArgs e)
        {
            if (rectangleChangedActionPending)
            {
                // Cleared before firing, so later layout passes do not report again.
                rectangleChangedActionPending = false;
                this.FireRectangleChangedAction(CurrentRectangle);
            }
        }
     
        #endregion
    }
}

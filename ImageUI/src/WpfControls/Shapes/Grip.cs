/*
 * Draggable handle on the image control's canvas, made of two ellipses: a larger transparent hit
 * area and a smaller half-transparent circle drawn above it. Pressing either ellipse captures the
 * mouse. Each move while the left button is held clamps the pointer into the canvas, re-centres
 * both ellipses on it and reports the clamped center through CenterPositionChanged. On every
 * layout pass, sizes and stroke are divided by the image control's X scaling factor. The
 * constructor adds the ellipses to the canvas, so imageControl and its Canvas must be non-null by
 * then.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TubeContracts.Pattern;

namespace ImageUI.WpfControls.Shapes
{
    public class Grip : Disposable
    {
        protected const double GripStrokeThickness = 0.5;
        protected const int GripRadius = 10;
        /// <summary>
        /// Radius of the invisible hit area, twice GripRadius, so the mouse is caught outside the
        /// drawn circle too.
        /// </summary>
        protected const int ResponseRadius = 20;
        protected static readonly Color FillColor = new Color { A = 127, R = 255, G = 255, B = 255 };
        protected static readonly Color ContourColor = Colors.Black;
        protected System.Windows.Shapes.Ellipse responsiveArea;
        protected System.Windows.Shapes.Ellipse gripCircle;
        protected ImageControl imageControl;

        /// <summary>
        /// Raised only for mouse-driven moves (invokeChangedAction true), with the clamped center;
        /// may be null.
        /// </summary>
        public Action<Grip, Point> CenterPositionChanged;

        public object Tag { get; set; }

        /// <summary>
        /// The setter uses Hidden, not Collapsed; the getter reads only the visible circle.
        /// </summary>
        public bool Visible
        {
            get { return gripCircle.Visibility == Visibility.Visible; }
            set
            {
                responsiveArea.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                gripCircle.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        protected Canvas Canvas { get { return imageControl.Canvas; } }
        protected double ScaleFactor { get { return imageControl.GridToCanvasScaling.X; } }

        /// <summary>
        /// Binds only the visible circle's Canvas.Left and Canvas.Top; the hit area is positioned
        /// only through SetCenterPosition.
        /// </summary>
        public Grip(ImageControl imageControl, Binding leftBinding, Binding topBinding)
            : this(imageControl)
        {
            gripCircle.SetBinding(Canvas.LeftProperty, leftBinding);
            gripCircle.SetBinding(Canvas.TopProperty, topBinding);
        }

        public Grip(ImageControl imageControl)
        {
            this.imageControl = imageControl;

            // These sizes are provisional: the first LayoutUpdated resizes both ellipses through
            // SuppressScaling.
            var innerRadius = ResponseRadius;
            var diameter = innerRadius * 2;

            responsiveArea = new System.Windows.Shapes.Ellipse()
            {
                Name = "responsiveArea",
                Height = diameter,
                Width = diameter,
                Fill = new SolidColorBrush(Colors.Transparent)
            };

            gripCircle = new System.Windows.Shapes.Ellipse()
            {
                Name = "gripCircle",
                Height = innerRadius,
                Width = innerRadius,
                Stroke = new SolidColorBrush(ContourColor),
                Fill = new SolidColorBrush(FillColor),
                StrokeThickness = GripStrokeThickness
            };

            // Both ellipses share the same three handlers, so a drag can start on either; each
            // handler acts on whichever element raised the event.
            responsiveArea.MouseLeftButtonDown += Grip_MouseLeftButtonDown;
            responsiveArea.MouseMove += Grip_MouseMove;
            responsiveArea.MouseLeftButtonUp += Grip_MouseLeftButtonUp;

            gripCircle.MouseLeftButtonDown += Grip_MouseLeftButtonDown;
            gripCircle.MouseMove += Grip_MouseMove;
            gripCircle.MouseLeftButtonUp += Grip_MouseLeftButtonUp;

            // Each layout pass re-reads the scaling factor, so sizes follow changes of it without
            // a separate notification.
            gripCircle.LayoutUpdated += GripCircle_LayoutUpdated;

            // The hit area is added first, so the visible circle is drawn above it.
            AddToCanvas();
        }

        /// <summary>
        /// Releasing capture ends the drag, because Grip_MouseMove ignores elements without
        /// capture.
        /// </summary>
        private void Grip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).ReleaseMouseCapture();
        }

        private void GripCircle_LayoutUpdated(object sender, EventArgs e)
        {
            SuppressScaling(gripCircle, GripRadius, strokeThickness: GripStrokeThickness);
            SuppressScaling(responsiveArea, ResponseRadius);
        }

        /// <summary>
        /// Capture keeps moves routed here after the pointer leaves the ellipse; the press itself
        /// already moves the grip to the pointer.
        /// </summary>
        protected void Grip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).CaptureMouse();
            SetCenterPosition(e.GetPosition(Canvas), invokeChangedAction: true);
        }

        private void Grip_MouseMove(object sender, MouseEventArgs e)
        {
            // Requires both a held left button and capture, so hovering does not move the grip.
            if (e.LeftButton != MouseButtonState.Pressed || !(sender as FrameworkElement).IsMouseCaptured)
            {
                return;
            }

            SetCenterPosition(e.GetPosition(Canvas), invokeChangedAction: true);
        }

        /// <summary>
        /// Example: radius 10 and factor 2 give width and height 10, and stroke 0.5 becomes 0.25
        /// canvas units.
        /// </summary>
        protected void SuppressScaling(System.Windows.Shapes.Ellipse ellipse, double radius, double? strokeThickness = null)
        {
            var diameter = radius * 2;
            var factor = ScaleFactor;

            ellipse.Width = diameter / factor;
            ellipse.Height = diameter / factor;
            if (strokeThickness.HasValue)
            {
                ellipse.StrokeThickness = strokeThickness.Value / factor;
            }
        }

        /// <summary>
        /// Sets each ellipse's top-left to the clamped center minus its scaled radius. Example:
        /// center (50, 30), factor 2: the circle radius 5 gives left 45 and top 25; the hit radius
        /// 10 gives left 40 and top 20.
        /// </summary>
        public void SetCenterPosition(Point center, bool invokeChangedAction = false)
        {
            var factor = ScaleFactor;
            var r1 = GripRadius / factor;

            var p = GetValidPoint(center);

            SetPosition(gripCircle, p, r1);
            SetPosition(responsiveArea, p, ResponseRadius / factor);

            if (invokeChangedAction)
            {
                CenterPositionChanged?.Invoke(this, p);
            }
        }

        public void RemoveFromCanvas()
        {
            Canvas.Children.Remove(responsiveArea);
            Canvas.Children.Remove(gripCircle);
        }

        public void AddToCanvas()
        {
            Canvas.Children.Add(responsiveArea);
            Canvas.Children.Add(gripCircle);
        }

        /// <summary>
        /// Re-adding appends both ellipses to the end of Children, drawing them above earlier
        /// children of equal ZIndex.
        /// </summary>
        public void SetTop()
        {
            RemoveFromCanvas();
            AddToCanvas();
        }

        /// <summary>
        /// Limits x to 0 through ActualWidth - 1 and y likewise; on a 100-wide canvas x = 130
        /// becomes 99 and x = -5 becomes 0.
        /// </summary>
        protected Point GetValidPoint(Point p)
        {
            return new Point(
                Math.Max(0, Math.Min(Canvas.ActualWidth - 1, p.X)),
                Math.Max(0, Math.Min(Canvas.ActualHeight - 1, p.Y)));
        }

        protected void SetPosition(System.Windows.Shapes.Ellipse ellipse, Point center, double radius)
        {
            Canvas.SetLeft(ellipse, center.X - radius);
            Canvas.SetTop(ellipse, center.Y - radius);
        }

        /// <summary>
        /// Returns the top-left corner, not the center; NaN if never positioned.
        /// </summary>
        protected Point GetPosition(System.Windows.Shapes.Ellipse ellipse)
        {
            return new Point(Canvas.GetLeft(ellipse), Canvas.GetTop(ellipse));
        }

        /// <summary>
        /// Only the event handlers are detached; the ellipses stay on the canvas until
        /// RemoveFromCanvas is called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            //// Check to see if Dispose has already been called.
            if (!this.disposed)
            {

                //// If disposing equals true, dispose all managed
                //// and unmanaged resources.
                if (disposing)
                {
                    //// Dispose managed resources.
                    responsiveArea.MouseLeftButtonDown -= Grip_MouseLeftButtonDown;
                    responsiveArea.MouseMove -= Grip_MouseMove;
                    responsiveArea.MouseLeftButtonUp -= Grip_MouseLeftButtonUp;

                    gripCircle.MouseLeftButtonDown -= Grip_MouseLeftButtonDown;
                    gripCircle.MouseMove -= Grip_MouseMove;
                    gripCircle.MouseLeftButtonUp -= Grip_MouseLeftButtonUp;

                    gripCircle.LayoutUpdated -= GripCircle_LayoutUpdated;
                }
            }
            // Set on both paths, so any later call does nothing.
            this.disposed = true;
        }
    }
}

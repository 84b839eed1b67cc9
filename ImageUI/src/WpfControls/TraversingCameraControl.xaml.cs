using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// The cylinder image (the reference image sequence around the cylinder) with the traversing
    /// camera's live image over it as detail view, at the camera's place in cylinder image pixels.
    /// Dragging the detail view asks for a new camera place, clicking it asks for a new reference
    /// image; on the detail view lie the registration (processing) area and the zoom area of the
    /// live window, all turned with the camera image's rotation. A double click toggles full size.
    /// </summary>
    public partial class TraversingCameraControl : ImageControl
    {
        private ITraversingCameraConfiguration settings;
        private ZoomPanel detailZoomAreaPanel;
        private Rect detailPosition;
        private int registrationAreaLeft, registrationAreaWidth;
        private bool fullSize;

        /// <summary>
        /// Set from the press on the detail view (control coordinates) until its release.
        /// </summary>
        private Point? detailDragStart;
        private Point detailDragStartOnCanvas;
        private Rect detailPositionBeforeDrag;
        private bool detailDragging;

        public Action<DetailViewLocationChangedArguments> OnDetailViewPositionChangedAction;
        public Action OnAoiZoomSettingsChanged;
        public Action OnDetailHit;
        public Action<bool> ControlResizeAction;
        public Action<string> DebugOnUserInteractionInfoAction;

        public TraversingCameraControl() : base()
        {
            InitializeComponent();
            image = cylinderImage;
            grid = gridMain;
            canvas = canvasInner;
            viewbox = viewboxImage;
            translateTransformImage = imageTranslateTransform;
            translateTransformCanvas = canvasTranslateTransform;
            rotateTransformImage = imageRotateTransform;
            rotateTransformCanvas = canvasRotateTransform;
            scaleTransformImage = imageScaleTransform;
            scaleTransformCanvas = canvasScaleTransform;
        }

        public ITraversingCameraConfiguration Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                if (settings == null)
                {
                    return;
                }
                var area = settings.TraversingCameraRegistrationArea;
                processingArea.Fill = new SolidColorBrush(Color.FromArgb(settings.ProcessingAreaAlpha, 0, 255, 0));
                ChangeRegistrationArea(area.Left, area.Width);
                ApplyRotation();
                RedrawView();
            }
        }

        public ImageSource DetailImage
        {
            get { return detailImage.Source; }
            set { detailImage.Source = value; }
        }

        public BitmapSource CylinderImage
        {
            get { return cylinderImage.Source as BitmapSource; }
            set { cylinderImage.Source = value; }
        }

        /// <summary>
        /// The panel of the live window's zoom area: moving or zooming its rectangle sets the zoom
        /// settings. The panel turns with the camera image.
        /// </summary>
        public ZoomPanel DetailZoomAreaPanel
        {
            get { return detailZoomAreaPanel; }
            set
            {
                if (detailZoomAreaPanel != null)
                {
                    detailZoomAreaPanel.OnRectangleChanged = null;
                }
                detailZoomAreaPanel = value;
                if (detailZoomAreaPanel != null)
                {
                    detailZoomAreaPanel.OnRectangleChanged = OnDetailZoomAreaChanged;
                    ApplyRotation();
                }
            }
        }

        public bool ProcessingAreaVisible
        {
            get { return processingArea.Visibility == Visibility.Visible; }
            set { processingArea.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Shows one repeat of the cylinder around the detail view.
        /// </summary>
        public void Zoom()
        {
            RedrawView();
            var size = canvas.ActualSize().Multiply(settings.StripeCameraRepeatHeightDouble / settings.CylinderImageSize.Height);
            var center = GetDetailCenter();
            ZoomToRectangle(new Rect(new Point(center.X - size.Width / 2, center.Y - size.Height / 2), size));
        }

        /// <summary>
        /// Takes over a new cylinder image size and brings the view onto it.
        /// </summary>
        public void RedrawView()
        {
            if (settings != null)
            {
                gridInner.Width = settings.CylinderImageSize.Width;
                gridInner.Height = settings.CylinderImageSize.Height;
            }
            Redraw();
        }

        /// <summary>
        /// Reports the detail view where it is, as if it had been moved there.
        /// </summary>
        public void ForceOnDetailViewLocationChanged()
        {
            var center = GetDetailCenter();
            NotifyDetailViewLocationChanged(center, center);
        }

        /// <summary>
        /// The columns of the camera image used for registration.
        /// </summary>
        public void ChangeRegistrationArea(int left, int width)
        {
            registrationAreaLeft = left;
            registrationAreaWidth = width;
            PlaceDetailView();
        }

        /// <summary>
        /// Places the detail view; the position is in cylinder image pixels.
        /// </summary>
        public void SetDetailImagePosition(Rect position)
        {
            detailPosition = position;
            PlaceDetailView();
        }

        /// <summary>
        /// Shows the zoom area, given in cylinder image pixels from the detail view's top-left.
        /// </summary>
        public void SetZoomAreaOnDetailView(Rect area)
        {
            Canvas.SetLeft(zoomArea, area.Left);
            Canvas.SetTop(zoomArea, area.Top);
            zoomArea.Width = area.Width;
            zoomArea.Height = area.Height;
            zoomArea.Visibility = Visibility.Visible;
        }

        public void HideZoomAreaOnDetailView()
        {
            zoomArea.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Moves the view, at its zoom, to the detail view.
        /// </summary>
        public void MoveZoomToDetailCenter()
        {
            viewCenter = GetDetailCenter();
            Redraw();
        }

        /// <summary>
        /// Turns the camera image by another quarter, after 270 degrees back to none.
        /// </summary>
        public void ToggleRotation()
        {
            settings.ImageRotationToggleIndex = (settings.ImageRotationToggleIndex + 1) % 4;
            ApplyRotation();
        }

        public Point GetDetailCenter()
        {
            return GraphicCalculationsWpf.GetCenterOfRectangle(detailPosition);
        }

        /// <summary>
        /// The camera image turns by the default rotation and the user's toggle together.
        /// </summary>
        private void ApplyRotation()
        {
            if (settings == null)
            {
                return;
            }
            var rotation = settings.DefaultImageRotation.Add((Rotation4)settings.ImageRotationToggleIndex);
            detailRotateTransform.Angle = rotation.ToDegrees();
            if (detailZoomAreaPanel != null)
            {
                detailZoomAreaPanel.AspectRatio = (double)settings.TraversingCameraImageWidth / settings.TraversingCameraImageHeight;
                detailZoomAreaPanel.Rotation = rotation;
            }
        }

        /// <summary>
        /// The panel shows the whole camera image, so its rectangle in parts of the panel is the
        /// zoom area in parts of the camera image. The zoom settings keep the area's centre in
        /// camera image pixels (AoiZoomLeft and AoiZoomTop are the live window's zoom centre).
        /// </summary>
        private void OnDetailZoomAreaChanged(ZoomPanel.RectangleChangedArguments args)
        {
            var center = GraphicCalculationsWpf.GetCenterOfRectangle(args.RelativePosition);
            settings.AoiZoomFactor = args.ZoomFactor;
            settings.AoiZoomLeft = center.X * settings.TraversingCameraImageWidth;
            settings.AoiZoomTop = center.Y * settings.TraversingCameraImageHeight;
            OnAoiZoomSettingsChanged?.Invoke();
        }

        /// <summary>
        /// The detail view shows the camera image over the detail position; the registration area
        /// spans its columns (camera image pixels, scaled to the detail's width) at full height.
        /// </summary>
        private void PlaceDetailView()
        {
            double width = detailPosition.Width, height = detailPosition.Height;
            Canvas.SetLeft(detailCanvas, detailPosition.Left);
            Canvas.SetTop(detailCanvas, detailPosition.Top);
            foreach (FrameworkElement element in new FrameworkElement[] { detailCanvas, detailImage, detailFrame })
            {
                element.Width = width;
                element.Height = height;
            }
            double scale = settings == null ? 0 : width / settings.TraversingCameraImageWidth;
            Canvas.SetLeft(processingArea, registrationAreaLeft * scale);
            processingArea.Width = registrationAreaWidth * scale;
            processingArea.Height = height;
            // Outlines grow with the detail view, so they keep their look as the view zooms.
            detailFrame.StrokeThickness = zoomArea.StrokeThickness = Math.Max(width, height) / 200;
        }

        protected override void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            base.grid_MouseDown(sender, e);
            if (e.ClickCount == 2)
            {
                fullSize = !fullSize;
                ControlResizeAction?.Invoke(fullSize);
            }
        }

        private void detail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            detailCanvas.CaptureMouse();
            detailDragStart = e.GetPosition(grid);
            detailDragStartOnCanvas = e.GetPosition(canvas);
            detailPositionBeforeDrag = detailPosition;
            detailDragging = false;
            e.Handled = true;
        }

        /// <summary>
        /// The drag begins once the mouse moved the system's drag distance; the detail view's
        /// centre stays on the cylinder image.
        /// </summary>
        private void detail_MouseMove(object sender, MouseEventArgs e)
        {
            if (detailDragStart == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var moved = e.GetPosition(grid) - detailDragStart.Value;
            detailDragging |= Math.Abs(moved.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(moved.Y) >= SystemParameters.MinimumVerticalDragDistance;
            if (!detailDragging)
            {
                return;
            }
            var center = GraphicCalculationsWpf.GetCenterOfRectangle(detailPositionBeforeDrag) + (e.GetPosition(canvas) - detailDragStartOnCanvas);
            center = new Point(Math.Max(0, Math.Min(canvas.ActualWidth, center.X)), Math.Max(0, Math.Min(canvas.ActualHeight, center.Y)));
            detailPosition.Location = new Point(center.X - detailPosition.Width / 2, center.Y - detailPosition.Height / 2);
            PlaceDetailView();
        }

        /// <summary>
        /// A drag reports the detail view's new place, a click without drag is a hit on it.
        /// </summary>
        private void detail_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (detailDragStart == null)
            {
                return;
            }
            detailDragStart = null;
            detailCanvas.ReleaseMouseCapture();
            e.Handled = true;
            if (!detailDragging)
            {
                DebugOnUserInteractionInfoAction?.Invoke("Detail view hit at " + GetDetailCenter());
                OnDetailHit?.Invoke();
                return;
            }
            NotifyDetailViewLocationChanged(GraphicCalculationsWpf.GetCenterOfRectangle(detailPositionBeforeDrag), GetDetailCenter());
        }

        private void NotifyDetailViewLocationChanged(Point previousCenter, Point newCenter)
        {
            DebugOnUserInteractionInfoAction?.Invoke("Detail view moved from " + previousCenter + " to " + newCenter);
            OnDetailViewPositionChangedAction?.Invoke(new DetailViewLocationChangedArguments(newCenter, previousCenter));
        }
    }
}

/*
 * Runs a minimap that shows a thumbnail of the image in an attached nqWpfZoomPartViewer, with a
 * navigation rectangle marking the part that is currently visible. The viewer reports its visible
 * bounds through CanvasPanelSizeChanged and ZoomFullView. The minimap stores those bounds, scales
 * them by the thumbnail-to-image size ratio and raises PropertyChanged for MinimapScaledWidth and
 * MinimapScaledHeight so the rectangle resizes. Dragging the rectangle or clicking the thumbnail
 * moves it, clamped inside the thumbnail, and sends the opposite movement, converted back to
 * viewer units, to the viewer's matrix. Zoom buttons step RenderScale or snap to the full view,
 * and waste lanes get marker rectangles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Media;
using TubeSystem.Objects.Orders;

namespace TubeWpfControls.Zoom {
    public partial class nqWpfZoomPartMinimap : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// Needed because MinimapScaledWidth and MinimapScaledHeight are computed rather than
        /// dependency properties, so bindings only re-read them when SendMimimapScaledSizeChanged
        /// raises this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public bool SliderEnabled
        {
            get { return (bool)GetValue(SliderEnabledProperty); }
            set { SetValue(SliderEnabledProperty, value); }
        }

        public static readonly DependencyProperty SliderEnabledProperty =
            DependencyProperty.Register("SliderEnabled", typeof(bool), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(false));

        public BitmapSource Bitmap
        {
            get { return (BitmapSource)GetValue(BitmapProperty); }
            set { SetValue(BitmapProperty, value); }
        }

        public static readonly DependencyProperty BitmapProperty =
            DependencyProperty.Register("Bitmap", typeof(BitmapSource), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(null, BitmapPropertyChanged));

        /// <summary>
        /// Keeps SliderEnabled in step with whether a bitmap is loaded, so clearing Bitmap also
        /// disables the slider.
        /// </summary>
        private static void BitmapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            nqWpfZoomPartMinimap ob = d as nqWpfZoomPartMinimap;
            if (ob == null)
                return;
            ob.SliderEnabled = (ob.Bitmap != null);
        }


        public BitmapSource BitmapOverlay
        {
            get { return (BitmapSource)GetValue(BitmapOverlayProperty); }
            // The routed event fires only when the value goes through this CLR setter; bindings
            // and styles call SetValue directly and raise nothing.
            set
            {
                SetValue(BitmapOverlayProperty, value);
                RaiseEvent(new RoutedEventArgs(BitmapOverlaySourceChangedEvent));
            }
        }

        public static readonly DependencyProperty BitmapOverlayProperty =
            DependencyProperty.Register("BitmapOverlay", typeof(BitmapSource), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(null));

        public static readonly RoutedEvent BitmapOverlaySourceChangedEvent =
            EventManager.RegisterRoutedEvent("BitmapOverlaySourceChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(nqWpfZoomPartMinimap));

        WasteInfo wasteInfo;
        public WasteInfo WasteInfo
        {
            get { return wasteInfo; }
            // Assigning a new WasteInfo, including null, immediately rebuilds the lane markers.
            set
            {
                wasteInfo = value;
                ShowWasteOverlay();
            }
        }
        private void WasteCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ShowWasteOverlay();
        }

        /// <summary>
        /// Rebuilds the lane markers from scratch each time: clears the canvas, scales the repeat
        /// layout to the thumbnail's current width, then adds one full-height rectangle per lane
        /// whose bit is set in WasteMask. For example, a mask of 5 (binary 101) marks lanes 0 and
        /// 2. Nothing is drawn before the thumbnail has a width, which is why
        /// WasteCanvas_SizeChanged calls this again.
        /// </summary>
        public void ShowWasteOverlay()
        {
            WasteCanvas.Children.Clear();
            if (WasteInfo != null && WasteInfo.WasteMask != 0 && smallImg.ActualWidth > 0)
            {
                var r = WasteInfo.RepeatConfig.ScaleToWidth(smallImg.ActualWidth);
                for (int i = 0; i < r.LaneCount; i++)
                {
                    // Bit i of WasteMask corresponds to lane i of the scaled layout.
                    if ((WasteInfo.WasteMask & (1 << i)) != 0)
                    {
                        double LaneLeft = r.Lanes[i].Left;
                        double LaneWidth = r.Lanes[i].Width;
                        double RepeatY = 0;
                        double RepeatHeight = r.RepeatHeight;

                        SelectionRectangle rect = new SelectionRectangle
                        {
                            Visibility = Visibility.Visible,
                            Symbol = SelectionSymbol.AutoWasteScale,
                        };
                        rect.SetValue(Canvas.TopProperty, RepeatY);
                        rect.SetValue(Canvas.LeftProperty, LaneLeft);
                        rect.Width = LaneWidth;
                        rect.Height = RepeatHeight;
                        WasteCanvas.Children.Add(rect);
                    }
                }
            }
        }

        public event RoutedEventHandler BitmapOverlaySourceChanged
        {
            add { AddHandler(BitmapOverlaySourceChangedEvent, value); }
            remove { RemoveHandler(BitmapOverlaySourceChangedEvent, value); }
        }

        public double ButtonColumnWidth
        {
            get { return (double)GetValue(ButtonColumnWidthProperty); }
            set { SetValue(ButtonColumnWidthProperty, value); }
        }
        public static readonly DependencyProperty ButtonColumnWidthProperty =
            DependencyProperty.Register("ButtonColumnWidth", typeof(double), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(50.0, ButtonColumnWidthProperty_Changed));

        private static void ButtonColumnWidthProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only collapses the column for widths below 1; nothing here sets the visibility back
            // to Visible when the width grows again.
            if ((double)e.NewValue < 1.0)
                ((nqWpfZoomPartMinimap)d).ButtonColumnVisibility = Visibility.Collapsed;
        }

        public Visibility ButtonColumnVisibility
        {
            get { return (Visibility)GetValue(ButtonColumnVisibilityProperty); }
            set { SetValue(ButtonColumnVisibilityProperty, value); }
        }
        public static readonly DependencyProperty ButtonColumnVisibilityProperty =
            DependencyProperty.Register("ButtonColumnVisibility", typeof(Visibility), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(Visibility.Visible));

        public double SliderColumnWidth
        {
            get { return (double)GetValue(SliderColumnWidthProperty); }
            set { SetValue(SliderColumnWidthProperty, value); }
        }
        public static readonly DependencyProperty SliderColumnWidthProperty =
            DependencyProperty.Register("SliderColumnWidth", typeof(double), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(40.0, SliderColumnWidthProperty_Changed));

        private static void SliderColumnWidthProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Same rule as the button column: a width below 1 collapses the slider column.
            if ((double)e.NewValue < 1.0)
                ((nqWpfZoomPartMinimap)d).SliderColumnVisibility = Visibility.Collapsed;
        }

        public Visibility SliderColumnVisibility
        {
            get { return (Visibility)GetValue(SliderColumnVisibilityProperty); }
            set { SetValue(SliderColumnVisibilityProperty, value); }
        }
        public static readonly DependencyProperty SliderColumnVisibilityProperty =
            DependencyProperty.Register("SliderColumnVisibility", typeof(Visibility), typeof(nqWpfZoomPartMinimap),
            new PropertyMetadata(Visibility.Visible));


        /// <summary>
        /// Stored as the "Background" entry in this control's resource dictionary rather than as a
        /// dependency property.
        /// </summary>
        public Brush FillBackground
        {
            get { return (Brush)Resources["Background"]; }
            set { Resources["Background"] = value; }
        }

        private nqWpfZoomPartViewer zoomPartViewer = null;
        public nqWpfZoomPartViewer ZoomPartViewer
        {
            get
            {
                return zoomPartViewer;
            }
            // Moves the event subscriptions from the old viewer to the new one, so a detached
            // viewer no longer drives this minimap. The scaled-size notification makes bindings
            // re-read the rectangle size for the new viewer.
            set
            {
                if (value != zoomPartViewer)
                {
                    if (zoomPartViewer != null)
                    {
                        zoomPartViewer.CanvasPanelSizeChanged -= ImageViewWindow_CanvasPanelSizeChanged;
                        zoomPartViewer.ZoomFullView -= ZoomPartViewer_ZoomFullView;
                    }
                    zoomPartViewer = value;
                    if (zoomPartViewer != null)
                    {
                        zoomPartViewer.CanvasPanelSizeChanged += ImageViewWindow_CanvasPanelSizeChanged;
                        zoomPartViewer.ZoomFullView += ZoomPartViewer_ZoomFullView;
                        SendMimimapScaledSizeChanged();
                    }
                }
            }
        }

        /// <summary>
        /// The full-view bounds from the viewer are stored before Zoom(null) snaps RenderScale to
        /// the full-zoom value.
        /// </summary>
        private void ZoomPartViewer_ZoomFullView(Rect bounds)
        {
            this.bounds = bounds;
            Zoom(null);
        }

        private const double ZoomChange = .5;
        bool fullWidthView, fullHeightView;
        Rect bounds;
        /// <summary>
        /// Both full flags are stored before the early return, so MinimapScaledWidth and
        /// MinimapScaledHeight then report the whole thumbnail size, while bounds and the rectangle
        /// margin keep their last values.
        /// </summary>
        private void ImageViewWindow_CanvasPanelSizeChanged(
                bool fullWidthView, bool fullHeightView, Rect bounds, bool fromResize)
        {
            this.fullWidthView = fullWidthView;
            this.fullHeightView = fullHeightView;
            if (fullWidthView && fullHeightView)
                return;
            this.bounds = bounds;

            // A negative bounds offset means the view has scrolled into the image, so the offset
            // is scaled into thumbnail pixels. For example, a Left of -300 with a 200-wide
            // thumbnail and an img_ActualWidth of 1000 gives a margin of 60.
            double MarginLeft = this.bounds.Left < 0 ? -this.bounds.Left * (smallImg.ActualWidth / ZoomPartViewer.img_ActualWidth) : 0;
            double MarginTop = this.bounds.Top < 0 ? -this.bounds.Top * (smallImg.ActualHeight / ZoomPartViewer.img_ActualHeight) : 0;
            NaviRect.Margin = new Thickness(MarginLeft, MarginTop, 0, 0);
            SendMimimapScaledSizeChanged();
        }

        bool NaviRectBoundaryCheck = true;
        /// <summary>
        /// zoomMinimum is raised to the full-zoom value whenever Zoom snaps to the full view, so
        /// zooming out below that value afterwards snaps back to the full view.
        /// </summary>
        double zoomMinimum = 0.2, zoomMaximum = 10;

        public nqWpfZoomPartMinimap()
        {
            InitializeComponent();
            smallImg.SizeChanged += SmallImg_SizeChanged;
        }

        private static void OnScalePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            nqWpfZoomPartMinimap c = d as nqWpfZoomPartMinimap;
            if (c != null)
                c.SendMimimapScaledSizeChanged();
        }
        public static DependencyProperty RenderScaleProperty =
            DependencyProperty.Register("RenderScale", typeof(double), typeof(nqWpfZoomPartMinimap),
            new FrameworkPropertyMetadata(1.0, OnScalePropertyChanged));
        public double RenderScale
        {
            get { return (double)GetValue(RenderScaleProperty); }
            set { SetValue(RenderScaleProperty, value); }
        }

        void SendMimimapScaledSizeChanged()
        {
            OnPropertyChanged(nameof(MinimapScaledWidth));
            OnPropertyChanged(nameof(MinimapScaledHeight));
        }

        private void SmallImg_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SendMimimapScaledSizeChanged();
        }

        /// <summary>
        /// Uses the smaller of the two axis ratios so that one factor maps between thumbnail pixels
        /// and viewer units. For example, 200/1000 = 0.2 and 150/600 = 0.25 give 0.2. Without a
        /// viewer it falls back to ZoomChange (0.5).
        /// </summary>
        public double ViewportsUniformScale
        {
            get
            {
                if (ZoomPartViewer == null)
                    return ZoomChange;
                return Math.Min(
                    smallImg.ActualWidth / ZoomPartViewer.img_ActualWidth,
                    smallImg.ActualHeight / ZoomPartViewer.img_ActualHeight);
            }
        }
        public double ViewportProportionX => ZoomPartViewer?.ViewportProportionX ?? .5;
        public double ViewportProportionY => ZoomPartViewer?.ViewportProportionY ?? .5;
        /// <summary>
        /// The visible bounds width times the thumbnail-to-image width ratio, or the whole
        /// thumbnail width when the full width is visible.
        /// </summary>
        public double MinimapScaledWidth
        {
            get
            {
                double scale = ZoomPartViewer == null ? ZoomChange :
                    smallImg.ActualWidth / ZoomPartViewer.img_ActualWidth;
                if (fullWidthView)
                    return smallImg.ActualWidth;
                return bounds.Width * scale;
            }
        }
        public double MinimapScaledHeight
        {
            get
            {
                double scale = ZoomPartViewer == null ? ZoomChange :
                    smallImg.ActualHeight / ZoomPartViewer.img_ActualHeight;
                if (fullHeightView)
                    return smallImg.ActualHeight;
                return bounds.Height * scale;
            }
        }

        private void ViewerMatrixTranslate(double translateX, double translateY)
        {
            if (ZoomPartViewer != null)
                ZoomPartViewer.MatrixTranslate(translateX, translateY);
        }
        private void ViewerMatrixSetOffset(double offsetX, double offsetY)
        {
            if (ZoomPartViewer != null)
                ZoomPartViewer.MatrixSetOffset(offsetX, offsetY);
        }
        private void ViewerMatrixMidpointScaleAndSetOffset(double scale, bool suppressSizeChangedNotify = false)
        {
            if (ZoomPartViewer != null)
                ZoomPartViewer.MatrixMidpointScaleAndSetOffset(scale, suppressSizeChangedNotify);
        }

        private void btn_Original_Click(object sender, RoutedEventArgs e)
        {

        }

        private void grid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).ReleaseMouseCapture();
            isDragged = false;
        }

        /// <summary>
        /// Moves the navigation rectangle by the mouse delta, clamps it to the thumbnail, and then
        /// recomputes the delta from the clamped margin so the viewer only moves as far as the
        /// rectangle did. The movement is negated and converted to viewer units: with a uniform
        /// scale of 0.1 and a RenderScale of 2, a 5-pixel drag translates the viewer by -100.
        /// </summary>
        private void grid2_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isDragged)
                return;
            var grd = sender as FrameworkElement;
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && grd.IsMouseCaptured)
            {
                var curr = e.GetPosition(grd);
                var tr = curr - last;

                // A zero delta is swallowed so that no translate call reaches the viewer.
                if (tr.X == 0 && tr.Y == 0)
                {
                    e.Handled = true;
                    return;
                }

                var pending = NaviRect.Margin;
                var left = pending.Left + tr.X;
                var top = pending.Top + tr.Y;

                if (NaviRectBoundaryCheck)
                    CheckNaviRectMargins(ref left, ref top);

                tr.X = left - pending.Left;
                tr.Y = top - pending.Top;

                NaviRect.Margin = new Thickness(left, top, 0, 0);
                last = curr;
                ViewerMatrixTranslate(-tr.X / ViewportsUniformScale * RenderScale, -tr.Y / ViewportsUniformScale * RenderScale);
            }
        }

        private void NaviRect_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            grid2_MouseMove(sender, e);
        }

        /// <summary>
        /// Capture goes to ControlGrid rather than the rectangle, so moves and the release are
        /// still received when the pointer leaves the rectangle during a drag.
        /// </summary>
        private void NaviRect_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var grd = this.ControlGrid;
            last = e.GetPosition(grd);
            grd.CaptureMouse();
            isDragged = true;
        }

        private void NaviRect_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ControlGrid.ReleaseMouseCapture();
            isDragged = false;
        }
        Point last;
        bool isDragged;

        /// <summary>
        /// Clamps the rectangle's top-left margin so the rectangle stays inside smallImg. For
        /// example, with a 200-wide thumbnail and a 50-wide rectangle, a requested left of 170
        /// would leave a right margin of -20, so left becomes 150. The left and top checks run
        /// first, so a rectangle larger than the thumbnail ends up with a negative margin from the
        /// right and bottom checks.
        /// </summary>
        private void CheckNaviRectMargins(ref double aMarginLeft, ref double aMarginTop)
        {
            if (NaviRectBoundaryCheck)
            {
                double naviRectWidth = MinimapScaledWidth;
                double naviRectHeight = MinimapScaledHeight;

                FrameworkElement parentControl = smallImg;
                double naviRectMarginRight = parentControl.ActualWidth - aMarginLeft - naviRectWidth;
                double naviRectMarginBottom = parentControl.ActualHeight - aMarginTop - naviRectHeight;

                if (aMarginLeft < 0)
                {
                    aMarginLeft = 0;
                    naviRectMarginRight = parentControl.ActualWidth - aMarginLeft - naviRectWidth;
                }
                if (aMarginTop < 0)
                {
                    aMarginTop = 0;
                    naviRectMarginBottom = parentControl.ActualHeight - aMarginTop - naviRectHeight;
                }
                if (naviRectMarginRight < 0)
                {
                    naviRectMarginRight = 0;
                    aMarginLeft = parentControl.ActualWidth - naviRectMarginRight - naviRectWidth;
                }
                if (naviRectMarginBottom < 0)
                {
                    aMarginTop = 0;
                    aMarginTop = parentControl.ActualHeight - aMarginTop - naviRectHeight;
                }
            }
        }

        /// <summary>
        /// Centres the navigation rectangle on the click point and sets the viewer offset
        /// absolutely, unlike dragging, which translates the viewer relatively. It is ignored
        /// during a drag.
        /// </summary>
        private void smallImg_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isDragged)
                return;
            FrameworkElement parentControl = sender as FrameworkElement;
            Point clickPos = e.GetPosition(parentControl);

            double naviRectWidth = MinimapScaledWidth;
            double naviRectHeight = MinimapScaledHeight;
            // The scaled sizes become NaN or infinite when the viewer's image size is zero, and
            // such a margin cannot be applied.
            if (double.IsInfinity(naviRectWidth) || double.IsInfinity(naviRectHeight) ||
                double.IsNaN(naviRectWidth) || double.IsNaN(naviRectHeight))
                return;

            double left = clickPos.X - naviRectWidth / 2;
            double top = clickPos.Y - naviRectHeight / 2;

            if (NaviRectBoundaryCheck)
                CheckNaviRectMargins(ref left, ref top);

            NaviRect.Margin = new Thickness(left, top, 0, 0);
            ViewerMatrixSetOffset(-left / ViewportsUniformScale * RenderScale, -top / ViewportsUniformScale * RenderScale);
        }

        public void ShowFullSize()
        {
            Zoom(null);
        }

        /// <summary>
        /// null snaps to the full-zoom value, true steps down by ZoomChange and false steps up.
        /// From a RenderScale of 1.0, false gives 1.5, and the viewer is scaled by the ratio
        /// 1.5/1.0 about its midpoint. A result above zoomMaximum, at or below zero, or equal to
        /// the current scale changes nothing. A result below zoomMinimum snaps to full, as null
        /// does, which also resets the rectangle to the top-left and marks both axes as fully
        /// visible.
        /// </summary>
        void Zoom(bool? zoomOut)
        {
            bool suppressSizeChangedNotifying = false;
            double current = RenderScale;
            double full = CalculateFullZoomValue();
            double result = zoomOut == null ? full : zoomOut == true ? RenderScale - ZoomChange : RenderScale + ZoomChange;
            if (result > zoomMaximum || result <= 0)
                return;
            if (result == current)
                return;
            if (zoomOut == null || result < zoomMinimum)
            {
                result = full;
                zoomMinimum = full;
                suppressSizeChangedNotifying = true;

                NaviRect.Margin = new Thickness(0, 0, 0, 0);
                fullWidthView = true;
                fullHeightView = true;
            }

            // The viewer gets the relative ratio rather than the absolute scale, so RenderScale
            // must be updated only afterwards, as it is here.
            ViewerMatrixMidpointScaleAndSetOffset(result / current, suppressSizeChangedNotifying);
            RenderScale = result;

        }

        /// <summary>
        /// Without a bitmap the click is marked handled and no zoom happens. The same guard appears
        /// in the other two zoom buttons.
        /// </summary>
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (Bitmap == null)
            {
                e.Handled = true;
                return;
            }
            Zoom(false);
        }

        private void btnZoom100_Click(object sender, RoutedEventArgs e)
        {
            if (Bitmap == null)
            {
                e.Handled = true;
                return;
            }
            Zoom(null);
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (Bitmap == null)
            {
                e.Handled = true;
                return;
            }
            Zoom(true);
        }

        private void ObjectAnimationUsingKeyFrames_Changed(object sender, EventArgs e)
        {
            MessageBox.Show("ObjectAnimationUsingKeyFrames_Changed");
        }

        /// <summary>
        /// Falls back to 1 when no viewer is attached.
        /// </summary>
        double CalculateFullZoomValue()
        {
            double result = 1;
            if (ZoomPartViewer != null)
                result = ZoomPartViewer.CalculateFullZoomValue();
            return result;
        }

        /// <summary>
        /// Clearing Bitmap also disables the slider through its change callback, and clearing
        /// WasteInfo empties the lane marker canvas.
        /// </summary>
        public void ClearView()
        {
            Bitmap = null;

            BitmapOverlay = null;

            WasteInfo = null;
        }
    }
}

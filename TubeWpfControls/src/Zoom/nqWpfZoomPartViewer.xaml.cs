using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TubeSystem.Objects.Orders;

namespace TubeWpfControls.Zoom
{
    /// <summary>
    /// Shows its window's Bitmap with the BitmapOverlay and the waste lanes over it, scaled and
    /// moved by one matrix. The scale changes only by the ratios the minimap hands in (its
    /// RenderScale and this matrix's scale stay equal); a fit to the whole image is asked of the
    /// minimap through ZoomFullView. Offsets are kept so the image covers the view where it can.
    /// </summary>
    public partial class nqWpfZoomPartViewer : UserControl
    {
        private WasteInfo wasteInfo;
        private bool fullView = true;

        public event ZoomViewSizeChanged CanvasPanelSizeChanged;
        public event ZoomFullViewSet ZoomFullView;

        public nqWpfZoomPartViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The shown image's size without the matrix (its bitmap size in device-independent units).
        /// </summary>
        public double img_ActualWidth => img.Source?.Width ?? 0;
        public double img_ActualHeight => img.Source?.Height ?? 0;

        /// <summary>
        /// Where the view's centre lies on the image, 0 to 1 from its left and top edges.
        /// </summary>
        public double ViewportProportionX => Proportion(CanvasPanel.ActualWidth, ImageTransform.Matrix.OffsetX, img_ActualWidth);
        public double ViewportProportionY => Proportion(CanvasPanel.ActualHeight, ImageTransform.Matrix.OffsetY, img_ActualHeight);

        private double Scale => ImageTransform.Matrix.M11;

        private double Proportion(double view, double offset, double image)
        {
            return image > 0 ? (view / 2 - offset) / (image * Scale) : .5;
        }

        /// <summary>
        /// The view in image units: Left and Top are the matrix offsets (negative once the view has
        /// moved right or down), Width and Height the part of the image the view holds.
        /// </summary>
        private Rect Bounds
        {
            get
            {
                Matrix m = ImageTransform.Matrix;
                return new Rect(m.OffsetX / Scale, m.OffsetY / Scale, CanvasPanel.ActualWidth / Scale, CanvasPanel.ActualHeight / Scale);
            }
        }

        public WasteInfo WasteInfo
        {
            get { return wasteInfo; }
            set
            {
                wasteInfo = value;
                ShowWasteOverlay();
            }
        }

        /// <summary>
        /// Empties the view until the window is given new images.
        /// </summary>
        public void ClearView()
        {
            img.SetCurrentValue(Image.SourceProperty, null);
            imgOverlay.SetCurrentValue(Image.SourceProperty, null);
            WasteInfo = null;
        }

        /// <summary>
        /// After a new image: keepZoom false shows it whole, true keeps the scale and moves it back
        /// into the view where it left it.
        /// </summary>
        public void AdjustImagePosition(bool keepZoom)
        {
            ShowWasteOverlay();
            if (keepZoom)
                SetMatrix(ImageTransform.Matrix, false);
            else
                ShowFullView();
        }

        /// <summary>
        /// The scale at which the whole image fits the view; 1 while there is no image or view.
        /// </summary>
        public double CalculateFullZoomValue()
        {
            if (img_ActualWidth <= 0 || img_ActualHeight <= 0 || CanvasPanel.ActualWidth <= 0 || CanvasPanel.ActualHeight <= 0)
                return 1;
            return Math.Min(CanvasPanel.ActualWidth / img_ActualWidth, CanvasPanel.ActualHeight / img_ActualHeight);
        }

        /// <summary>
        /// Scales by the ratio around the view's centre. suppressSizeChangedNotify is the minimap's
        /// fit, which sets its own rectangle to the whole image.
        /// </summary>
        public void MatrixMidpointScaleAndSetOffset(double scale, bool suppressSizeChangedNotify)
        {
            Matrix m = ImageTransform.Matrix;
            m.ScaleAt(scale, scale, CanvasPanel.ActualWidth / 2, CanvasPanel.ActualHeight / 2);
            fullView = suppressSizeChangedNotify;
            SetMatrix(m, suppressSizeChangedNotify);
        }

        public void MatrixSetOffset(double offsetX, double offsetY)
        {
            Matrix m = ImageTransform.Matrix;
            m.OffsetX = offsetX;
            m.OffsetY = offsetY;
            SetMatrix(m, false);
        }

        public void MatrixTranslate(double translateX, double translateY)
        {
            Matrix m = ImageTransform.Matrix;
            m.Translate(translateX, translateY);
            SetMatrix(m, false);
        }

        /// <summary>
        /// A view that showed the whole image fits it again; any other keeps its scale.
        /// </summary>
        private void CanvasPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (fullView)
                ShowFullView();
            else
                SetMatrix(ImageTransform.Matrix, false, true);
        }

        private void ShowFullView()
        {
            fullView = true;
            SetMatrix(ImageTransform.Matrix, true);
            ZoomFullView?.Invoke(Bounds);
        }

        /// <summary>
        /// An image narrower (lower) than the view lies at its left (top) edge; a larger one is
        /// kept from leaving a gap at either edge.
        /// </summary>
        private void SetMatrix(Matrix m, bool suppressNotify, bool fromResize = false)
        {
            double width = img_ActualWidth * m.M11, height = img_ActualHeight * m.M22;
            bool fullWidthView = width <= CanvasPanel.ActualWidth, fullHeightView = height <= CanvasPanel.ActualHeight;
            m.OffsetX = fullWidthView ? 0 : Math.Min(0, Math.Max(m.OffsetX, CanvasPanel.ActualWidth - width));
            m.OffsetY = fullHeightView ? 0 : Math.Min(0, Math.Max(m.OffsetY, CanvasPanel.ActualHeight - height));
            ImageTransform.Matrix = m;
            if (!suppressNotify)
                CanvasPanelSizeChanged?.Invoke(fullWidthView, fullHeightView, Bounds, fromResize);
        }

        /// <summary>
        /// Bit i of WasteMask marks lane i wasted; its strip covers the lane over the image.
        /// </summary>
        private void ShowWasteOverlay()
        {
            WasteCanvas.Children.Clear();
            if (WasteInfo == null || WasteInfo.WasteMask == 0 || img_ActualWidth <= 0)
                return;
            RepeatConfig r = WasteInfo.RepeatConfig.ScaleToWidth(img_ActualWidth);
            for (int i = 0; i < r.LaneCount; i++)
            {
                if ((WasteInfo.WasteMask & (1 << i)) == 0)
                    continue;
                var rect = new SelectionRectangle { Symbol = SelectionSymbol.AutoWasteScale, Width = r.Lanes[i].Width, Height = r.RepeatHeight };
                Canvas.SetLeft(rect, r.Lanes[i].Left);
                WasteCanvas.Children.Add(rect);
            }
        }
    }
}

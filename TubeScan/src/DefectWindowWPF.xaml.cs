/*
 * Shows a defect-result image over a reference image, with a lane-marker overlay on top, in a WPF
 * window. ShowReferenceImage copies a band of the native reference buffer once. ShowDefectImage
 * changes the native defect buffer in place, copies it into a reused Bgra32 bitmap, and then
 * rebuilds the lane overlay. The overlay is rebuilt only when its size, the rotate setting or the
 * lane positions have changed. Lane changes arrive through a settings event, which is subscribed
 * only while the window is loaded. On deactivation the window shrinks to a 128x64 topmost strip at
 * the left edge, and on activation it gets its saved bounds back.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Linq;
using Native;
using TubeBase;
using System.Collections.Generic;
using System.Windows.Media;

namespace TubeScan
{
    /// <summary>
    /// Interaction logic for DefectWindowWPF.xaml
    /// </summary>
    public partial class DefectWindowWPF : Window
    {
        /// <summary>
        /// Read once in the constructor and used as the DPI for every bitmap this window creates.
        /// </summary>
        private readonly int DPI_X;
        private readonly int DPI_Y;

        private WriteableBitmap defectImageBitmap;
        private WriteableBitmap referenceImageBitmap;

        /// <summary>
        /// Indexed8 overlay with one byte per pixel: 0 draws nothing and 255 draws a lane line
        /// through the palette below.
        /// </summary>
        private WriteableBitmap laneOverlayBitmap;
        private BitmapPalette laneOverlayBitmapBitmapPalette;
        bool lastRotateLiveImage;
        /// <summary>
        /// Starts true so the first ShowDefectImage call always builds the overlay.
        /// </summary>
        bool lanePositionsChanged = true;

        /// <summary>
        /// Bounds saved on deactivation and put back on activation; they are seeded from the
        /// constructor so the first activation keeps the XAML size.
        /// </summary>
        private double lastLeft;
        private double lastTop;
        private double lastWidth;
        private double lastHeight;

        public DefectWindowWPF()
        {
            DPI_X = TubeBase.GD.SystemParametersDpiX;
            DPI_Y = TubeBase.GD.SystemParametersDpiY;
            InitializeComponent();

            lastLeft = Left;
            lastTop = Top;
            lastWidth = Width;
            lastHeight = Height;

            // Builds a full 256-entry palette: indices 0 to 254 are fully transparent and index
            // 255 is turquoise at alpha 128, so the overlay shows only as half-transparent lines.
            var colors = new List<Color>(256);
            colors.AddRange(Enumerable.Repeat(Color.FromArgb(0, 0, 0, 0), 255));
            var c = System.Windows.Media.Colors.Turquoise;
            c.A = 128;
            colors.Add(c);
            laneOverlayBitmapBitmapPalette = new BitmapPalette(colors);
            // The lane event is held only between Loaded and Unloaded, so the settings object
            // keeps no handler for an unloaded window.
            Loaded += DefectWindowWPF_Loaded;
            Unloaded += DefectWindowWPF_Unloaded;
        }

        private void DefectWindowWPF_Loaded(object sender, RoutedEventArgs e)
        {
            GD.Settings.LanePositionsChanged += LanePositionsChanged;
        }

        private void DefectWindowWPF_Unloaded(object sender, RoutedEventArgs e)
        {
            GD.Settings.LanePositionsChanged -= LanePositionsChanged;
        }

        public void ShowReferenceImage()
        {
            // offscreenbuffer in nativen bitmap umwandeln und in wpf image visualisieren
            referenceImageBitmap = new WriteableBitmap(GD.Memory.mReference.Width, GD.Settings.CameraRepeatHeightCorrected_lines, DPI_X, DPI_Y, PixelFormats.Bgr32, null);

            // The source band starts NumberOfVisibleExtraLinesBeforeAndAfterRepeat rows down and
            // is exactly one corrected repeat high, so those leading extra lines are skipped.
            Int32Rect sourceRect = new Int32Rect(0, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, GD.Memory.mReference.Width, GD.Settings.CameraRepeatHeightCorrected_lines);
            // The native buffer stays locked only for the duration of the pixel copy.
            GD.Memory.mReference.Lock();
            referenceImageBitmap.WritePixels(sourceRect,
            					             GD.Memory.mReference.MemoryPtr,
                                             GD.Memory.mReference.Stride * GD.Memory.mReference.RowsInUse,
                                             GD.Memory.mReference.Stride, 0, 0);
            GD.Memory.mReference.Unlock();

            // Opacity setzen
            ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;
            ReferenceImage.Source = referenceImageBitmap;
        }

        public void ShowDefectImage()
        {
            var nativeBitmap = GD.Memory.mDefectResult.R;
            // offscreenbuffer in nativen bitmap umwandeln und in wpf image visualisieren
            nativeBitmap.Lock();

            // use multi color images as well
            if (GD.Settings.LRDefectWindowDefectImageMonoColor.HasValue)
            {
                // Source and destination are the same pointer, so the native result buffer itself
                // is recolored before it is copied.
                TubeSpeedBaseAlgorithms.nqBaseAlgorithms.MultiColorToSpecificColor(
                    nativeBitmap.MemoryPtr, nativeBitmap.MemoryPtr, nativeBitmap.Width,
                    nativeBitmap.RowsInUse, GD.Settings.LRDefectWindowDefectImageMonoColor.Value);
            }

            // Also runs in place and before the copy, so the Bgra32 bitmap below receives the
            // changed pixels.
            TubeSpeedBaseAlgorithms.nqBaseAlgorithms.SetAlphaWhereColor(nativeBitmap.MemoryPtr, nativeBitmap.MemoryPtr, nativeBitmap.Width, nativeBitmap.RowsInUse);

            // The bitmap is reused across frames and replaced only when ColumnsInUse or RowsInUse
            // change; a replacement must also be rebound to DefectImage.
            if (defectImageBitmap == null || 
                defectImageBitmap.PixelWidth != nativeBitmap.ColumnsInUse || 
                defectImageBitmap.PixelHeight != nativeBitmap.RowsInUse)
            {
                //WriteableBitmap-Source
                defectImageBitmap = new WriteableBitmap(
                    nativeBitmap.ColumnsInUse,
                    nativeBitmap.RowsInUse, DPI_X, DPI_Y, PixelFormats.Bgra32,
                    null);
                DefectImage.Source = defectImageBitmap;   
            }
            
            //daten uebernehmen
            var sourceRect = new Int32Rect(0, 0, nativeBitmap.ColumnsInUse, nativeBitmap.RowsInUse);
            // The buffer size passed is Stride times RowsInUse, which matches the rectangle being
            // copied.
            defectImageBitmap.WritePixels(sourceRect,
                                          nativeBitmap.MemoryPtr,
                                          nativeBitmap.Stride*nativeBitmap.RowsInUse,
                                          nativeBitmap.Stride, 0, 0);
            nativeBitmap.Unlock();

            // lane overlay!
            var rotate = GD.Settings.RotateLiveImage;
            // Rebuilding on every frame is avoided; each condition listed here forces a new
            // overlay, and the bitmap size follows the defect image.
            if (laneOverlayBitmap == null || 
                laneOverlayBitmap.PixelWidth != nativeBitmap.ColumnsInUse || 
                laneOverlayBitmap.PixelHeight != nativeBitmap.RowsInUse ||
                lanePositionsChanged ||
                lastRotateLiveImage != rotate)
            {
                laneOverlayBitmap = new WriteableBitmap(
                    nativeBitmap.ColumnsInUse,
                    nativeBitmap.RowsInUse, DPI_X, DPI_Y,
                    PixelFormats.Indexed8,
                    laneOverlayBitmapBitmapPalette);
                // Stride equals ColumnsInUse, so pixel (x, line) is at line*ColumnsInUse+x, and
                // all bytes start at 0 (transparent).
                var data = new byte[nativeBitmap.ColumnsInUse *nativeBitmap.RowsInUse];
                // Maps stripe units to display columns. For example, 1000 columns and
                // StripeWidthTotal 2000 give 0.5; LeftOffset 100 gives start 50; 2048 used pixels
                // give step 2*0.5 = 1.0; a lane left_pos of 300 then lands at column 350.
                var convFactor = (double)nativeBitmap.ColumnsInUse / GD.Settings.StripeWidthTotal;
                var start = GD.Settings.LeftOffsetInReferenceImage * convFactor;
                var step = GD.Settings.StripeWidthTotalNumberOfUsedPixels / 1024.0 * convFactor;
                for (int lane = 0; lane < GD.Settings.NumberOfLanes; lane++)
                {
                    // The cast truncates toward zero, and every row in that column is set to 255
                    // to draw a vertical line.
                    int posPixel = (int)(start + GD.Settings.Lanes[lane].left_pos * step);
                    for (int line = 0; line < nativeBitmap.RowsInUse; line++)
                    {
                        data[line * nativeBitmap.ColumnsInUse + posPixel] = 255;
                    }
                }
                // this one (maybe last) lines shows the right boundary
                int linePosition = (int)Math.Ceiling(Math.Min(nativeBitmap.ColumnsInUse-1,start + GD.Settings.RightLaneBoundary * step));
                for (int line = 0; line < nativeBitmap.RowsInUse; line++)
                {
                    data[line * nativeBitmap.ColumnsInUse + linePosition] = 255;
                }
                // Reuses the defect copy's rectangle, which has the same size, with ColumnsInUse
                // as the stride.
                laneOverlayBitmap.WritePixels(sourceRect, data, nativeBitmap.ColumnsInUse, 0, 0);
                LaneOverlayImage.Source = laneOverlayBitmap;
                // Clears the flag and records the rotate setting, so the next frame skips the
                // rebuild unless something changes again.
                lanePositionsChanged = false;
                lastRotateLiveImage = rotate;
            }
            // Reapplied on every defect frame so that opacity setting changes take effect without
            // reloading the reference image.
            ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;

        }

        /// <summary>
        /// Nulling both bitmaps makes the next ShowDefectImage recreate the defect bitmap and
        /// rebuild the overlay.
        /// </summary>
        public void ClearDefectImage()
        {
            DefectImage.Source = null;
            defectImageBitmap = null;
            LaneOverlayImage.Source = null;
            laneOverlayBitmap = null;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any maximize or minimize is immediately reverted, so the window keeps its size
            // handling to itself.
            WindowState = System.Windows.WindowState.Normal;
        }

        private void LanePositionsChanged()
        {
            lanePositionsChanged = true;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Restores the bounds saved at the last deactivation and releases topmost.
            Left = lastLeft;
            Top = lastTop;
            Width = lastWidth;
            Height = lastHeight;
            Topmost = false;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Saves the current bounds first, because they are overwritten by the minimized strip
            // just below.
            lastLeft = Left;
            lastTop = Top;
            lastWidth = Width;
            lastHeight = Height;

            Width = 128;
            Height = 64;
            Left = 0;
            Top = (double) nqPresentation.MinimizedWindowIconTop;
            Topmost = true;
        }
    }
}

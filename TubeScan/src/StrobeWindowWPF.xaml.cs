/*
 * Shows a live strobe image in a WPF window. It also draws a blinking defect overlay, lane waste
 * markers, an optional reference image in place of the live view, and a web-movement registration
 * bar. For each frame, ShowWPFImage calls DefectDetectType to choose new, last or hidden defect
 * display and to decide whether the frame is drawn at all. ShowImageFromBuffer then copies the
 * cropped region of the native buffers into reused writeable bitmaps, and ShowWasteOverlay and
 * DrawRegistrationBar update the decorations. The shared cropping object holds source size, source
 * and destination rects and zoom, and LayoutImageComponents turns it into element sizes and shader
 * parameters on the dispatcher thread. afterGlowStopwatch links the defect decision, the border
 * colour and ResetLiveView.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HLSLShader;
using TubeBase;
using TubeContracts.Rollmap;
using TubeSystem.Objects.Orders;
using TubeWpfControls;

namespace TubeScan;

public partial class StrobeWindowWPF : Window, IGPUShader, IDefectBookmarksPresenter
{
    /// <summary>
    /// Shared static brushes for the window border and the web-movement indicator. Green means no
    /// after-glow or a small deviation, yellow a medium deviation, red a large deviation or a
    /// pending after-glow.
    /// </summary>
    private static readonly SolidColorBrush greenSolidColorBrush = new (System.Windows.Media.Colors.Green);
    private static readonly SolidColorBrush yellowSolidColorBrush = new (System.Windows.Media.Colors.Yellow);

    private static readonly SolidColorBrush redSolidColorBrush = new (System.Windows.Media.Colors.Red);
    /// <summary>
    /// Read once in the constructor and passed to every writeable bitmap this window creates.
    /// </summary>
    readonly int DPI_X;
    readonly int DPI_Y;

    /// <summary>
    /// Indexed8 palette for the defect overlay. CreateDefectOverlayPalette builds it, and
    /// ShowImageFromBuffer needs it when the defect bitmap is created or rearranged.
    /// </summary>
    BitmapPalette defectOverlayBitmapBitmapPalette;

    /// <summary>
    /// The strobe zoom effect is assigned to both StrobeImage and StrobeDefectImage, so the overlay
    /// is zoomed exactly like the live image beneath it.
    /// </summary>
    nqZoomShaderEffect StrobeImageZoomShaderEffect;
    nqSharpenShaderEffect StrobeImageSharpenShaderEffect;

    nqZoomShaderEffect ReferenceImageZoomShaderEffect;
    nqSharpenShaderEffect ReferenceImageSharpenShaderEffect;

    /// <summary>
    /// Runs while a defect after-glow is active. A new defect restarts it; it is reset when the
    /// after-glow time expires or by ResetLiveView.
    /// </summary>
    Stopwatch afterGlowStopwatch;

    /// <summary>
    /// Polls at a fixed interval; the tick handler compares elapsed time since the last toggle
    /// against the configured on and off durations.
    /// </summary>
    DispatcherTimer defectImageBlinkingDispatcherTimer;
    DateTime defectImageBlinkingDispatcherTimerLastToggleTime;

    /// <summary>
    /// Created lazily on the first frame and then rearranged in place on later frames. The defect
    /// bitmap takes its size from the strobe bitmap.
    /// </summary>
    private nqDynamicWriteableBitmap StrobeImageWritableBitmap;
    private nqDynamicWriteableBitmap StrobeDefectImageWriteableBitmap;
    private nqDynamicWriteableBitmap ReferenceImageWritableBitmap;
    private BitmapImage logo;
    /// <summary>
    /// Set through a system provider event. While true, ShowImageFromBuffer returns at once, but
    /// the waste overlay and registration bar are still updated.
    /// </summary>
    private bool suppressShowImageBuffer;
    /// <summary>
    /// The last WasteInfo passed to ShowWPFImage, kept so that layout passes can redraw the waste
    /// rectangles without a new frame.
    /// </summary>
    private WasteInfo wasteInfo;

    /// <summary>
    /// Builds the 256-entry overlay palette. The defect bitmap's pixel values select entries: 253
    /// matrix colour, 254 secondary colour, 255 default red.
    /// </summary>
    public void CreateDefectOverlayPalette()
    {
        var systemSettingZoneProcessing = GD.SystemSettings.ZoneProcessingConfiguration;
        var defaultColor = System.Windows.Media.Colors.Red;
        var matrixColor = defaultColor;
        var secondaryColor = defaultColor;
        // When this option is off, all three visible entries stay red.
        if (systemSettingZoneProcessing.ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect)
        {
            secondaryColor = systemSettingZoneProcessing.SecondaryZoneColorWpf;
            matrixColor = systemSettingZoneProcessing.MatrixColorWpf;
        }

        var list = new System.Collections.Generic.List<System.Windows.Media.Color>(256);
        // 253 fully transparent entries; with the three colours added, the list has exactly 256
        // entries, as Indexed8 requires.
        list.AddRange(Enumerable.Repeat<System.Windows.Media.Color>(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 253));
        list.Add(matrixColor);
        list.Add(secondaryColor);
        list.Add(defaultColor);
        defectOverlayBitmapBitmapPalette = new BitmapPalette(list);
    }

    /// <summary>
    /// Shared by the live and reference paths; whichever path ran last decides its SourceSize.
    /// </summary>
    readonly StrobeWindowCropping cropping = new ();

    /// <summary>
    /// Loads the tiled logo, places the window, wires the shader effects and subscribes to system
    /// provider events.
    /// </summary>
    public StrobeWindowWPF()
    {
        logo = new BitmapImage();
        logo.BeginInit();
        logo.UriSource = new Uri("pack://application:,,,/ImageUI;Component/Resources/brilato logo background.png");
        logo.EndInit();

        DPI_X = GD.SystemParametersDpiX;
        DPI_Y = GD.SystemParametersDpiY;

        // Must run before any named XAML element such as StrobeImage is touched below.
        InitializeComponent();

        // The window is always moved to the secondary monitor's origin. A border and resizing are
        // enabled only when a second monitor is reported, otherwise the XAML style is kept.
        var formsScreenRectangle = nqPresentation.SecondaryMonitorRectangle;
        this.Left = formsScreenRectangle.Left;
        this.Top = formsScreenRectangle.Top;

        if (nqPresentation.SecondMonitorAvailable)
        {
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.ResizeMode = ResizeMode.CanResize;
        }

        // The palette must exist before the first defect bitmap is built in ShowImageFromBuffer.
        CreateDefectOverlayPalette();

        StrobeImageZoomShaderEffect = nqZoomShaderEffect.Create();
        StrobeImageSharpenShaderEffect = nqSharpenShaderEffect.Create();

        ReferenceImageZoomShaderEffect = nqZoomShaderEffect.Create();
        ReferenceImageSharpenShaderEffect = nqSharpenShaderEffect.Create();

        // Zoom is applied per image element and sharpening on the enclosing canvas, so sharpening
        // sees the already zoomed result.
        StrobeImage.Effect = StrobeImageZoomShaderEffect;
        StrobeDefectImage.Effect = StrobeImageZoomShaderEffect;
        Canvas_StrobeImage.Effect = StrobeImageSharpenShaderEffect;

        ReferenceImage.Effect = ReferenceImageZoomShaderEffect;
        Canvas_ReferenceImage.Effect = ReferenceImageSharpenShaderEffect;

        GD.StrobeWindow = this;

        afterGlowStopwatch = new Stopwatch();
        this.defectImageBlinkingDispatcherTimer = new DispatcherTimer
        {
            Interval = nqConst.StrobeWindowDefectImageBlinkingDispatcherTimerInterval
        };
        defectImageBlinkingDispatcherTimer.Tick += defectImageBlinkingDispatcherTimer_Tick;

        // A zoom change triggers a full relayout that is not treated as a live-view event, so
        // DisableLiveImageLayout does not block it.
        GD.SystemProvider.StrobeWindowZoomChangedEvent += SystemProvider_StrobeWindowZoomChangedEvent;
        GD.SystemProvider.StrobeWindowChangeSuppressShowImageBufferStateEvent += SystemProvider_StrobeWindowChangeSuppressShowImageBufferStateEvent;
    }

    private void SystemProvider_StrobeWindowChangeSuppressShowImageBufferStateEvent(bool doSuppress)
    {
        suppressShowImageBuffer = doSuppress;
    }

    private void SystemProvider_StrobeWindowZoomChangedEvent()
    {
        LayoutImageComponents(false);
    }

    /// <summary>
    /// A white background marks bookmarks as shown and gray marks them hidden. The displacement
    /// indicator is collapsed or shown independently of the bookmarks.
    /// </summary>
    public void SetBookmarksVisibility(bool bookmarksVisibility, bool hideWebDiscplacementIndicator)
    {
        Rectangle_WebMovementBackground.BookmarksVisibility = bookmarksVisibility;
        if (bookmarksVisibility)
        {
            Rectangle_WebMovementBackground.Background = System.Windows.Media.Brushes.White;
        }
        else
        {
            Rectangle_WebMovementBackground.Background = System.Windows.Media.Brushes.Gray;
        }

        if (hideWebDiscplacementIndicator)
        {
            Rectangle_WebMovement.Visibility = Visibility.Collapsed;
        }
        else
        {
            Rectangle_WebMovement.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Clearing the stopwatch ends any after-glow, so the next frame without a defect gets sdtHide.
    /// The indicator returns to green with 40-unit side margins.
    /// </summary>
    public void ResetLiveView()
    {
        afterGlowStopwatch.Reset();
        defectImageBlinkingDispatcherTimer.Stop();

        BorderBrush = greenSolidColorBrush;

        StrobeImage.Source = null;
        StrobeDefectImage.Source = null;
        Rectangle_WebMovement.Fill = greenSolidColorBrush;
        Rectangle_WebMovement.Margin = new Thickness(40, 0, 40, 0);
    }

    /// <summary>
    /// sdtNew draws a fresh defect buffer and restarts blinking. sdtLast keeps the current overlay
    /// and blinking untouched. sdtHide stops blinking and collapses the overlay.
    /// </summary>
    private enum ShowDefectType
    {
        sdtNew,
        sdtLast,
        sdtHide
    }

    public void ShowWPFImage(Native.ExclusiveNativeBuffer aLiveBuffer,
        Native.ExclusiveNativeBuffer aDefectBuffer,
        bool aIsDefect,
        int registrationX,
        int registrationY,
        int aLeftBound,
        int aRightBound,
        int aTop,
        int aDefectTop,
        int aShowHeight,
        PixelFormat aLiveImagePixelFormat,
        WasteInfo wasteInfo)
    {
        // May set aDefectBuffer to null through ref during after-glow. Returns false when the live
        // view is frozen, so no image is copied.
        if (this.DefectDetectType(aIsDefect, ref aDefectBuffer, out var showDefectType))
        {
            // For example, bounds 100 and 1700 give a used width of 1600 pixels.
            var usedPixelWidth = aRightBound - aLeftBound;
            var usedPixelHeight = aShowHeight;
            cropping.SourceSize = new System.Windows.Size(usedPixelWidth, usedPixelHeight);

            try
            {
                // The visible size is the used size minus the cropped amount. With SourceSize
                // width 1600 and SourceRect width 800, the visible width is 1600 - (1600 - 800) =
                // 800.
                this.ShowImageFromBuffer(
                    aLiveBuffer,
                    aDefectBuffer,
                    showDefectType,
                    registrationX,
                    registrationY,
                    aLeftBound,
                    aTop,
                    aDefectTop,
                    aLiveImagePixelFormat,
                    (int)cropping.SourceRect.Left,
                    (int)cropping.SourceRect.Top,
                    (int)cropping.SourceRect.Height,
                    (int)(usedPixelWidth - (cropping.SourceSize.Width - cropping.SourceRect.Width)),
                    (int)(aShowHeight - (cropping.SourceSize.Height - cropping.SourceRect.Height)));

                // Stored before ShowWasteOverlay because that method reads the field, not a
                // parameter.
                this.wasteInfo = wasteInfo;
                this.ShowWasteOverlay(usedPixelWidth, cropping.SourceRect.Left, cropping.SourceRect.Top, cropping.Zoom);
            }
            catch (Exception)
            {
            }
        }

        // Runs even when the frame was frozen or its drawing threw, so the border and indicator
        // keep updating.
        DrawRegistrationBar(aRightBound);
    }

    /// <summary>
    /// Replaces all lane rectangles on the defect canvas with one filled rectangle per lane flagged
    /// in the waste mask. Positions are in zoomed screen units, shifted by the crop offset.
    /// </summary>
    public void ShowWasteOverlay(int usedPixelWidth, double cropLeft, double cropUpper, double zoom)
    {
        if (Canvas_StrobeDefectImage.Children.Count > 1)
        {
            // Iterates backwards so RemoveAt does not shift children that have not been visited
            // yet.
            for (var i = Canvas_StrobeDefectImage.Children.Count - 1; i >= 0;
                 i--)
            {
                if (Canvas_StrobeDefectImage.Children[i] is SelectionRectangle)
                {
                    Canvas_StrobeDefectImage.Children.RemoveAt(i);
                }
            }
        }

        // A null WasteInfo or a zero mask leaves the canvas without lane rectangles after the
        // removal above.
        if (this.wasteInfo != null && this.wasteInfo.WasteMask != 0)
        {
            // Crop offsets arrive in source pixels and are scaled by zoom to match lanes scaled to
            // usedPixelWidth * zoom. For example, cropLeft 200 at zoom 1.5 becomes 300.
            cropLeft *= zoom;
            cropUpper *= zoom;

            var repeatConfig = this.wasteInfo.RepeatConfig.ScaleToWidth(usedPixelWidth * zoom);

            for (var index = 0; index < repeatConfig.LaneCount; index++)
            {
                // Bit i of WasteMask flags lane i. For example, mask 5 (binary 101) marks lanes 0
                // and 2.
                if ((this.wasteInfo.WasteMask & (1 << index)) != 0)
                {
                    var cropLaneLeft = repeatConfig.Lanes[index].Left - cropLeft;
                    var laneWidth = repeatConfig.Lanes[index].Width;

                    // Each rectangle starts at the repeat's top moved up by the crop offset, so
                    // scrolling the crop moves the markers with the image.
                    var cropLaneUpper = 0 - cropUpper;
                    var repeatHeight = repeatConfig.RepeatHeight;

                    var selectionRectangle =
                        new SelectionRectangle
                        {
                            Visibility = Visibility.Visible, Symbol = SelectionSymbol.FilledRectangle
                        };

                    selectionRectangle.SetValue(Canvas.TopProperty, cropLaneUpper);
                    selectionRectangle.SetValue(Canvas.LeftProperty, cropLaneLeft);

                    selectionRectangle.Width = laneWidth;
                    selectionRectangle.Height = repeatHeight;
                    Canvas_StrobeDefectImage.Children.Add(selectionRectangle);
                }
            }
        }
    }

    public void StopAfterGlowStopwatch()
    {
        afterGlowStopwatch.Stop();
    }

    /// <summary>
    /// A new defect restarts the after-glow. Without one, a running after-glow either expires,
    /// giving sdtHide, or continues as sdtLast.
    /// </summary>
    private bool DefectDetectType(bool aIsDefect, ref Native.ExclusiveNativeBuffer aDefectBuffer, out ShowDefectType iShowDefectType)
    {
        iShowDefectType = ShowDefectType.sdtHide;
        if (aIsDefect)
        {
            iShowDefectType = ShowDefectType.sdtNew;
            this.afterGlowStopwatch.Restart();
        }
        else
        {
            if (this.afterGlowStopwatch.IsRunning)
            {
                // Expiry needs both the elapsed time past DefectsAfterGlowTime and no pending
                // manual confirmation. While confirmation is awaited, sdtLast persists
                // indefinitely.
                if ((this.afterGlowStopwatch.ElapsedMilliseconds > GD.Settings.DefectsAfterGlowTime) && (!GD.Production.WaitForManualDefectConfirmation))
                {
                    this.afterGlowStopwatch.Reset();
                }
                else
                {
                    iShowDefectType = ShowDefectType.sdtLast;
                    // Dropping the defect buffer means only the live buffer is copied, and the
                    // overlay keeps its earlier pixels.
                    aDefectBuffer = null;
                }
            }
        }

        // With freezing off, the result is always true. With it on, the frame is drawn only when
        // no after-glow is running or a new defect arrived. For example, a defect 200 ms ago with
        // a 1000 ms glow gives false.
        return !GD.Settings.FreezeLiveViewDuringDefectsAfterGlowTime || (
            !this.afterGlowStopwatch.IsRunning || iShowDefectType == ShowDefectType.sdtNew);
    }

    /// <summary>
    /// Sets the border from after-glow state, then positions and colours the web-movement indicator
    /// from the current registration X.
    /// </summary>
    private void DrawRegistrationBar(int aRightBound)
    {
        // Red for waiting for manual defect inspection
        this.BorderBrush = this.afterGlowStopwatch.IsRunning ? redSolidColorBrush : greenSolidColorBrush;

        // The scale spans the image width plus the maximum movement on both sides. aRightBound
        // 2000 with WebMovementXMax 100 gives 2200 pixels mapped onto the background width.
        var totalPixelsWidth = aRightBound + 2 * GD.Settings.WebMovementXMax;
        var scalar = this.Rectangle_WebMovementBackground.ActualWidth / totalPixelsWidth;
        // Shifting by WebMovementXMax maps RegX -100 to 0 and RegX +100 to 200 in that 2200-pixel
        // span.
        var regX = GD.Settings.WebMovementXMax + GD.Production.RegistrationXY.RegX;


        Canvas.SetLeft(this.Rectangle_WebMovement, scalar * regX);

        // Deviation as a fraction of the maximum. RegX 60 with maximum 100 gives 0.6, which is
        // yellow; 75 or more gives red.
        var fill = (double)Math.Abs(GD.Production.RegistrationXY.RegX) / GD.Settings.WebMovementXMax;

        SolidColorBrush mySolidColorBrush;

        if (fill >= 0.75)
        {
            mySolidColorBrush = redSolidColorBrush;
        }
        else if (fill >= 0.5)
        {
            mySolidColorBrush = yellowSolidColorBrush;
        }
        else
        {
            mySolidColorBrush = greenSolidColorBrush;
        }

        this.Rectangle_WebMovement.Fill = mySolidColorBrush;
    }

    /// <summary>
    /// Builds a new Bgr32 bitmap from the reference buffer on every call, skipping the extra lines
    /// kept before and after the repeat. For example, 1200 rows in use with 100 extra lines give
    /// height 1000.
    /// </summary>
    private void GenerateWriteableBitmapFromReferenceImage()
    {
        var aRefBuffer = GD.Memory.mReference;
        var height = aRefBuffer.RowsInUse - 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
        var width = GD.Settings.StripeWidthTotalNumberOfUsedPixels;
        var usedPixelWidth = width;
        var usedPixelHeight = height;
        cropping.SourceSize = new System.Windows.Size(usedPixelWidth, usedPixelHeight);

        ReferenceImageWritableBitmap = new nqDynamicWriteableBitmap(GD.Settings.StripeWidthTotalNumberOfUsedPixels - (int)(cropping.SourceSize.Width - cropping.SourceRect.Width),
            height - (int)(cropping.SourceSize.Height - cropping.SourceRect.Height),
            DPI_X, DPI_Y, System.Windows.Media.PixelFormats.Bgr32, null);

        // The copy starts below the leading extra lines plus the crop top, and the buffer is
        // locked only for the duration of the copy.
        aRefBuffer.Lock();
        var copyWidth = GD.Settings.StripeWidthTotalNumberOfUsedPixels - (int)(cropping.SourceSize.Width - cropping.SourceRect.Width);
        aRefBuffer.WritePixels4Bpp(ref ReferenceImageWritableBitmap, (int)cropping.SourceRect.Left, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + (int)cropping.SourceRect.Top,
            copyWidth, height - (int)(cropping.SourceSize.Height - cropping.SourceRect.Height));
        aRefBuffer.Unlock();

        // Marks the visible height as used so LayoutImageComponent treats the bitmap as having a
        // used region.
        ReferenceImageWritableBitmap.UsedPixelHeight = height - (int)(cropping.SourceSize.Height - cropping.SourceRect.Height);
    }

    /// <summary>
    /// Swaps the visible canvases so only the reference canvas shows, then relays out with the
    /// freshly generated bitmap.
    /// </summary>
    public void ShowReferenceImageAsLiveImage()
    {
        GenerateWriteableBitmapFromReferenceImage();
        this.ReferenceImage.Source = ReferenceImageWritableBitmap.Source;

        Canvas_ReferenceImage.Visibility = Visibility.Visible;
        Canvas_StrobeImage.Visibility = Visibility.Collapsed;
        Canvas_StrobeDefectImage.Visibility = Visibility.Collapsed;

        LayoutImageComponents(false);
    }

    /// <summary>
    /// Drops the reference bitmap; it is regenerated the next time the reference is shown or laid
    /// out.
    /// </summary>
    public void HideReferenceImageOnLiveImage()
    {
        Canvas_ReferenceImage.Visibility = Visibility.Collapsed;
        Canvas_StrobeImage.Visibility = Visibility.Visible;
        Canvas_StrobeDefectImage.Visibility = Visibility.Visible;

        this.ReferenceImageWritableBitmap = null;

        LayoutImageComponents(false);
    }

    /// <summary>
    /// Calls triggered by frame updates are skipped while DisableLiveImageLayout is set; zoom,
    /// resize and mode changes always lay out.
    /// </summary>
    public void LayoutImageComponents(bool isLiveViewEvent)
    {
        if (isLiveViewEvent && GD.Production.DisableLiveImageLayout)
        {
            return;
        }

        // From another thread the call is re-entered synchronously on the dispatcher, so callers
        // return only after layout is done.
        if (this.Dispatcher.CheckAccess())
        {
            if (!GD.Production.ReplaceLiveViewByReferenceImage)
            {
                // The first call only configures the zoom shader. The second sizes the strobe
                // canvas and its sharpen shader. The third sizes the defect canvas and redraws the
                // waste overlay.
                LayoutImageComponent(this.StrobeImageWritableBitmap, null, this.StrobeImageZoomShaderEffect, null);
                LayoutImageComponent(this.StrobeImageWritableBitmap, this.Canvas_StrobeImage, null, this.StrobeImageSharpenShaderEffect);
                LayoutImageComponent(this.StrobeDefectImageWriteableBitmap, this.Canvas_StrobeDefectImage, null, null);
            }
            else
            {
                // In reference mode the bitmap is regenerated on each layout pass, so crop changes
                // take effect immediately.
                GenerateWriteableBitmapFromReferenceImage();
                this.ReferenceImage.Source = this.ReferenceImageWritableBitmap.Source;
                LayoutImageComponent(this.ReferenceImageWritableBitmap, null, this.ReferenceImageZoomShaderEffect, null);
                LayoutImageComponent(this.ReferenceImageWritableBitmap, this.Canvas_ReferenceImage, null, this.ReferenceImageSharpenShaderEffect);
            }
        }
        else
        {
            this.Dispatcher.Invoke(() =>
            {
                this.LayoutImageComponents(isLiveViewEvent);
            });
        }
    }

    /// <summary>
    /// Updates cropping, then applies its destination rect to the element's margin and size and to
    /// whichever shader effects are passed. Returns early while no source size is known.
    /// </summary>
    private void LayoutImageComponent(
        nqDynamicWriteableBitmap aWriteableBitmap,
        System.Windows.FrameworkElement aFrameworkElement,
        nqZoomShaderEffect aZoomShaderEffect,
        nqSharpenShaderEffect aSharpenShaderEffect)
    {
        // A missing bitmap or zero used size leaves pixel sizes at 0, which disables the overlay
        // redraw and the offset factors below.
        bool hasUsedRegion = aWriteableBitmap != null && aWriteableBitmap.UsedPixelWidth > 0 && aWriteableBitmap.UsedPixelHeight > 0;
        int usedPixelHeight = hasUsedRegion ? aWriteableBitmap.UsedPixelHeight : 0;
        int pixelWidth = 0, pixelHeight = 0;
        if (hasUsedRegion)
        {
            pixelWidth = aWriteableBitmap.PixelWidth;
            pixelHeight = aWriteableBitmap.PixelHeight;
        }

        // Update must run before DestinationRect is read, and a zero source width means no frame
        // or reference has been measured yet.
        cropping.Update();

        Rect destinationRect;
        if (cropping.SourceSize.Width == 0)
        {
            return;
        }

        destinationRect = cropping.DestinationRect;

        if (aFrameworkElement != null)
        {
            aFrameworkElement.Margin = new System.Windows.Thickness(destinationRect.Left, destinationRect.Top, 0, 0);
            aFrameworkElement.Width = destinationRect.Width;
            aFrameworkElement.Height = destinationRect.Height;

            if (hasUsedRegion)
            {
                var sourceRect = cropping.SourceRect;
                var sourceSize = cropping.SourceSize;
                // The waste overlay is redrawn on every layout of an element with a used bitmap,
                // so markers follow crop and zoom changes.
                this.ShowWasteOverlay((int)sourceSize.Width, sourceRect.Left, sourceRect.Top, this.cropping.Zoom);
            }
        }

        if (aZoomShaderEffect != null)
        {
            aZoomShaderEffect.TextureSize2D = new System.Windows.Size(destinationRect.Width, destinationRect.Height);
            // Padding is how far the destination exceeds the bitmap. A destination 1200 wide over
            // a 1000-pixel bitmap gives 200, and a larger bitmap gives 0.
            double paddingL = Math.Max(destinationRect.Width - pixelWidth, 0);
            double paddingB = Math.Max(destinationRect.Height - pixelHeight, 0);
            aZoomShaderEffect.SetPaddings(0, 0, paddingL, paddingB);
            aZoomShaderEffect.Zoom = cropping.Zoom;
            double offFactorX = 0;
            double offFactorY = 0;
            if (hasUsedRegion)
            {
                offFactorX = (destinationRect.Width - destinationRect.Width) * pixelWidth *
                    Math.Min((double)destinationRect.Width / (pixelWidth), 1) / (destinationRect.Width * destinationRect.Width);
                offFactorY = (destinationRect.Height - destinationRect.Height) * usedPixelHeight *
                    Math.Min((double)destinationRect.Height / usedPixelHeight, 1) / (destinationRect.Height * destinationRect.Height);
            }
            aZoomShaderEffect.OffsetX = GD.Production.LiveViewZoomCenterX * offFactorX;
            aZoomShaderEffect.OffsetY = GD.Production.LiveViewZoomCenterY * offFactorY;
        }

        if (aSharpenShaderEffect != null)
        {
            aSharpenShaderEffect.TextureSize2D = new System.Windows.Size(destinationRect.Width, destinationRect.Height);
            // Sharpen width grows linearly with zoom, while amount grows with its square root.
            // Zoom 4 gives four times the width and twice the amount.
            aSharpenShaderEffect.Width = GD.Settings.SharpenVisualSetting.Width * cropping.Zoom;
            aSharpenShaderEffect.Amount = GD.Settings.SharpenVisualSetting.Amount * Math.Sqrt(cropping.Zoom);
        }
    }

    /// <summary>
    /// Copies the cropped live region, and for new defects the defect mask, into the reused
    /// bitmaps. Relays out when their geometry changes, then sets defect visibility and blinking.
    /// </summary>
    private void ShowImageFromBuffer(
        Native.ExclusiveNativeBuffer aLiveBuffer,
        Native.ExclusiveNativeBuffer aDefectBuffer,
        ShowDefectType aShowDefect,
        int aRegistrationX,
        int aRegistrationY,
        int aLeft,
        int aTop,
        int aDefectTop,
        PixelFormat aLiveImagePixelFormat,
        int aCropLeft,
        int aCropTop,
        int aCropHeight,
        int aVisibleWidth,
        int aVisibleHeight)
    {
        if (this.suppressShowImageBuffer)
        {
            return;
        }

        bool tolerantGeometryCorrection = false;
        // ReArrangeWithTolerance's result decides whether layout runs; a freshly created bitmap
        // always triggers it.
        if (StrobeImageWritableBitmap == null)
        {
            StrobeImageWritableBitmap = new nqDynamicWriteableBitmap(
                aVisibleWidth, aVisibleHeight,
                DPI_X, DPI_Y, aLiveImagePixelFormat, null);
            tolerantGeometryCorrection = true;
        }
        else
        {
            tolerantGeometryCorrection = StrobeImageWritableBitmap.ReArrangeWithTolerance(aVisibleWidth, aVisibleHeight,
                DPI_X, DPI_Y, aLiveImagePixelFormat, null);
        }

        // Layout runs before the pixel copy so element sizes already match the new bitmap.
        if (tolerantGeometryCorrection)
        {
            LayoutImageComponents(true);
        }

        aLiveBuffer.Lock();
        // The source X combines the left bound, the registration shift and the crop offset;
        // registration Y is passed separately.
        aLiveBuffer.WritePixels4Bpp(ref StrobeImageWritableBitmap, aLeft + aRegistrationX + aCropLeft, aTop + aCropTop,
            aVisibleWidth, aVisibleHeight, aRegistrationY);
        aLiveBuffer.Unlock();

        // Only a new defect rewrites the overlay pixels; sdtLast keeps the previously written
        // mask.
        if (aDefectBuffer != null && aShowDefect == ShowDefectType.sdtNew)
        {
            bool changedDueUserActions = false;
            if (StrobeDefectImageWriteableBitmap == null)
            {
                // The defect bitmap is derived from the strobe bitmap with the Indexed8 palette,
                // so overlay pixels line up with live pixels.
                StrobeDefectImageWriteableBitmap = new nqDynamicWriteableBitmap(
                    StrobeImageWritableBitmap, System.Windows.Media.PixelFormats.Indexed8, this.defectOverlayBitmapBitmapPalette);
                changedDueUserActions = true;
            }
            else
            {
                changedDueUserActions = StrobeDefectImageWriteableBitmap.ReArrangeToSize(
                    StrobeImageWritableBitmap, System.Windows.Media.PixelFormats.Indexed8, this.defectOverlayBitmapBitmapPalette);
            }

            if (changedDueUserActions)
            {
                LayoutImageComponents(true);
            }

            aDefectBuffer.Lock();
            // The defect copy uses aDefectTop and no registration X shift, unlike the live copy.
            aDefectBuffer.WritePixels1Bpp(ref StrobeDefectImageWriteableBitmap, aLeft + aCropLeft, aDefectTop + aCropTop, aVisibleWidth, aVisibleHeight, 0);
            aDefectBuffer.Unlock();
        }

        // A change in visible height is applied to both bitmaps before relayout, keeping the
        // overlay the same height as the live image.
        if (StrobeImageWritableBitmap.UsedPixelHeight != aVisibleHeight)
        {
            StrobeImageWritableBitmap.UsedPixelHeight = aVisibleHeight;
            if (StrobeDefectImageWriteableBitmap != null)
            {
                StrobeDefectImageWriteableBitmap.UsedPixelHeight = aVisibleHeight;
            }

            LayoutImageComponents(true);
        }

        this.StrobeImage.Source = StrobeImageWritableBitmap.Source;

        // sdtLast has no case, so blinking and overlay visibility continue unchanged.
        switch (aShowDefect)
        {
            case ShowDefectType.sdtHide:
                {
                    this.defectImageBlinkingDispatcherTimer.Stop();
                    StrobeDefectImage.Visibility = Visibility.Collapsed;
                }
                break;
            case ShowDefectType.sdtNew:
                {
                    this.defectImageBlinkingDispatcherTimer.Stop();
                    this.StrobeDefectImage.Source =
                    StrobeDefectImageWriteableBitmap.Source;
                    this.StrobeDefectImage.Visibility = Visibility.Visible;
                    this.defectImageBlinkingDispatcherTimerLastToggleTime = DateTime.UtcNow;
                    this.defectImageBlinkingDispatcherTimer.Start();
                }
                break;
        }
    }

    /// <summary>
    /// Toggles overlay visibility only after the configured on or off time has passed since the
    /// last toggle. With 500 ms on and a 100 ms interval, the overlay hides on the first tick after
    /// 500 ms.
    /// </summary>
    private void defectImageBlinkingDispatcherTimer_Tick(object sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        var deltaT = (now - this.defectImageBlinkingDispatcherTimerLastToggleTime).TotalMilliseconds;

        if (this.StrobeDefectImage.Visibility == Visibility.Visible)
        {
            if (deltaT > GD.Settings.DefectBlinkingOnTime)
            {
                this.StrobeDefectImage.Visibility = Visibility.Collapsed;
                this.defectImageBlinkingDispatcherTimerLastToggleTime = now;
            }
        }
        else
        {
            if (deltaT > GD.Settings.DefectBlinkingOffTime)
            {
                this.StrobeDefectImage.Visibility = Visibility.Visible;
                this.defectImageBlinkingDispatcherTimerLastToggleTime = now;
            }
        }
    }

    /// <summary>
    /// Publishes the grid width and first row height as the maximum live image size, rebuilds the
    /// tiled background for the new size, then relays out.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // set actual values for maximum image dimensions
        GD.Production.MaxLiveImageScreenWidth = MainGrid.ActualWidth;
        GD.Production.MaxLiveImageScreenHeight = MainGrid.RowDefinitions[0].ActualHeight;

        ArrangeBackgroundImage(e.NewSize);

        LayoutImageComponents(false);
    }

    private void ArrangeBackgroundImage(Size newSize)
    {
        var backgroundImage = new Image
        {
            Source = logo
        };

        var mybrush = new VisualBrush(backgroundImage);
        mybrush.TileMode = TileMode.Tile;
        // The viewport is relative to the window, so a logo 200 wide on a 1000-wide window gives
        // 0.2 and five tiles across.
        mybrush.Viewport = new Rect(0, 0, logo.Width / newSize.Width, logo.Height / newSize.Height);
        this.Background = mybrush;
    }

    /// <summary>
    /// Only the zoom event subscription is removed here.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        GD.SystemProvider.StrobeWindowZoomChangedEvent -= SystemProvider_StrobeWindowZoomChangedEvent;
    }

    /// <summary>
    /// Reapplies the rollmap bookmark and indicator settings on every activation. The background is
    /// then set to white whatever the bookmark setting.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        this.SetBookmarksVisibility(GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen,
            GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);
        this.Rectangle_WebMovementBackground.Background = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Passes the direction and bookmark data straight to the web-movement background control,
    /// which draws the bookmarks.
    /// </summary>
    public void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
    {
        Rectangle_WebMovementBackground.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
    }
}

/*
 * Displays live average images in a WPF window, taken either from a native buffer or from a
 * System.Drawing bitmap. Both entry points lock their source, pass its pointer and stride to
 * ShowImageFromData, and unlock afterwards. ShowImageFromData keeps one WriteableBitmap while the
 * width, height and format stay the same, and shows it with uniform stretch. Closing the window
 * only hides it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Native;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// Interaction logic for LiveAverageWindowWPF.xaml
    /// </summary>
    public partial class LiveAverageWindowWPF : Window
    {
        private readonly int DPI_X;
        private readonly int DPI_Y;

        private WriteableBitmap iWBitmap;

        public LiveAverageWindowWPF()
        {
            DPI_X = TubeBase.GD.SystemParametersDpiX;
            DPI_Y = TubeBase.GD.SystemParametersDpiY;

            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding instead keeps this instance usable, so later Show
            // calls still work on it.
            e.Cancel = true;
            base.OnClosing(e);
            Hide();
        }

        public void ShowWPFImage(ExclusiveNativeBuffer aBuffer, int ShowWidth, int ShowHeight, System.Windows.Media.PixelFormat aPF)
        {
            //das ist ein nativbuffer
            //hier wird der native Buffer gelockt
            aBuffer.Lock();

            // The buffer stays locked for the whole copy into the WPF bitmap.
            ShowImageFromData(aBuffer.MemoryPtr, aBuffer.Stride, ShowWidth, ShowHeight, aPF);
            //und hier wieder entsperrt
            aBuffer.Unlock();
        }

        /// <summary>
        /// The bitmap is locked in its own pixel format, so aPF must describe the same layout; the
        /// locked area is ShowWidth by ShowHeight from the origin.
        /// </summary>
        public void ShowWPFImageSimulation(System.Drawing.Bitmap aBitmap, int NoOfBuffer, int ShowWidth, int ShowHeight, System.Windows.Media.PixelFormat aPF)
        {
            //aBitmap in WPFBitMap umwandeln
            System.Drawing.Rectangle lockRect = new System.Drawing.Rectangle(
                0,
                0,
                ShowWidth,
                ShowHeight);

            //hier wird das Bitmap gelockt
            System.Drawing.Imaging.BitmapData data = aBitmap.LockBits(lockRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, aBitmap.PixelFormat);

            ShowImageFromData(data.Scan0, data.Stride, ShowWidth, ShowHeight, aPF);
            //und hier wieder entsperrt
            aBitmap.UnlockBits(data);
        }

        private void ShowImageFromData(IntPtr aData, int aStride, int ShowWidth, int ShowHeight, System.Windows.Media.PixelFormat aPF)
        {
            //WPF-Bitmap OHNE Source
            if (iWBitmap == null || iWBitmap.PixelWidth != ShowWidth || iWBitmap.PixelHeight != ShowHeight || iWBitmap.Format != aPF)
            {
                // Created at a fixed 72 DPI, and replaced whenever the size or pixel format
                // differs from the previous frame.
                iWBitmap = new WriteableBitmap(
                          ShowWidth,
                          ShowHeight,
                          72.0,
                          72.0,
                          aPF,
                          null);
            }

            //daten uebernehmen
            iWBitmap.WritePixels(
                new Int32Rect(0, 0, ShowWidth, ShowHeight),
                aData, aStride * ShowHeight, aStride, 0, 0);

            //anzeigen
            ShowImage(iWBitmap);
        }

        private void ShowImage(System.Windows.Media.Imaging.BitmapSource aWpfImg)
        {
            // Uniform stretch scales the image to fit the control while keeping its aspect ratio.
            LiveAverageImage.Stretch = System.Windows.Media.Stretch.Uniform;
            LiveAverageImage.Source = aWpfImg;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Native;

namespace TubeBase
{
    /// <summary>
    /// A WPF bitmap that is written again and again (live view, defect overlay, cylinder image):
    /// it is made anew only when its size, format or palette must change; UsedPixelWidth and
    /// UsedPixelHeight tell how much of it the last image filled. WPF-typed: nothing that runs
    /// under Mono touches it.
    /// </summary>
    public class nqDynamicWriteableBitmap
    {
        private WriteableBitmap bitmap;

        public int UsedPixelWidth;
        public int UsedPixelHeight;

        public nqDynamicWriteableBitmap(int aPixelWidth, int aPixelHeight, double aDpiX, double aDpiY, PixelFormat aPixelFormat, BitmapPalette aPalette)
        {
            ReArrange(aPixelWidth, aPixelHeight, aDpiX, aDpiY, aPixelFormat, aPalette);
        }

        /// <summary>
        /// A bitmap of the other's size and resolution, e.g. an overlay of another format.
        /// </summary>
        public nqDynamicWriteableBitmap(nqDynamicWriteableBitmap aSizeOf, PixelFormat aPixelFormat, BitmapPalette aPalette)
            : this(aSizeOf.PixelWidth, aSizeOf.PixelHeight, aSizeOf.bitmap.DpiX, aSizeOf.bitmap.DpiY, aPixelFormat, aPalette)
        {
        }

        public BitmapSource Source { get { return bitmap; } }
        public int PixelWidth { get { return bitmap.PixelWidth; } }
        public int PixelHeight { get { return bitmap.PixelHeight; } }

        /// <summary>
        /// Makes the bitmap anew with this geometry; true when it was made anew.
        /// </summary>
        public bool ReArrange(int aPixelWidth, int aPixelHeight, double aDpiX, double aDpiY, PixelFormat aPixelFormat, BitmapPalette aPalette)
        {
            if (bitmap != null && bitmap.PixelWidth == aPixelWidth && bitmap.PixelHeight == aPixelHeight && bitmap.DpiX == aDpiX
                && bitmap.DpiY == aDpiY && bitmap.Format == aPixelFormat && bitmap.Palette == aPalette)
                return false;
            bitmap = new WriteableBitmap(Math.Max(1, aPixelWidth), Math.Max(1, aPixelHeight), aDpiX, aDpiY, aPixelFormat, aPalette);
            UsedPixelWidth = aPixelWidth;
            UsedPixelHeight = aPixelHeight;
            return true;
        }

        /// <summary>
        /// As ReArrange, but a bitmap as large or larger of the same format is kept: only the used
        /// size follows.
        /// </summary>
        public bool ReArrangeWithTolerance(int aPixelWidth, int aPixelHeight, double aDpiX, double aDpiY, PixelFormat aPixelFormat, BitmapPalette aPalette)
        {
            if (bitmap.PixelWidth >= aPixelWidth && bitmap.PixelHeight >= aPixelHeight && bitmap.Format == aPixelFormat && bitmap.Palette == aPalette)
            {
                UsedPixelWidth = aPixelWidth;
                UsedPixelHeight = aPixelHeight;
                return false;
            }
            return ReArrange(aPixelWidth, aPixelHeight, aDpiX, aDpiY, aPixelFormat, aPalette);
        }

        public bool ReArrangeToSize(nqDynamicWriteableBitmap aSizeOf, PixelFormat aPixelFormat, BitmapPalette aPalette)
        {
            return ReArrange(aSizeOf.PixelWidth, aSizeOf.PixelHeight, aSizeOf.bitmap.DpiX, aSizeOf.bitmap.DpiY, aPixelFormat, aPalette);
        }

        /// <summary>
        /// Writes aPixels (rows of aStride bytes) into the top left aWidth x aHeight pixels.
        /// </summary>
        public void WritePixels(int aWidth, int aHeight, byte[] aPixels, int aStride)
        {
            bitmap.WritePixels(new Int32Rect(0, 0, Math.Min(aWidth, bitmap.PixelWidth), Math.Min(aHeight, bitmap.PixelHeight)), aPixels, aStride, 0);
            UsedPixelWidth = aWidth;
            UsedPixelHeight = aHeight;
        }
    }

    /// <summary>
    /// Native buffers written into WPF bitmaps.
    /// </summary>
    public static class nqDynamicWriteableBitmapExtensions
    {
        /// <summary>
        /// aWidth x aHeight 32-bit pixels from (aLeft, aTop + aRowOffset) of the buffer (round the
        /// ring of a circular one).
        /// </summary>
        public static void WritePixels4Bpp(this ExclusiveNativeBuffer aBuffer, ref nqDynamicWriteableBitmap aBitmap, int aLeft, int aTop, int aWidth, int aHeight, int aRowOffset = 0)
        {
            Write(aBuffer, aBitmap, aLeft * 4, aTop + aRowOffset, aWidth * 4, aHeight);
        }

        /// <summary>
        /// aWidth x aHeight bytes (one a pixel, e.g. palette indices) from (aLeft, aTop + aRowOffset).
        /// </summary>
        public static void WritePixels1Bpp(this ExclusiveNativeBuffer aBuffer, ref nqDynamicWriteableBitmap aBitmap, int aLeft, int aTop, int aWidth, int aHeight, int aRowOffset = 0)
        {
            Write(aBuffer, aBitmap, aLeft, aTop + aRowOffset, aWidth, aHeight);
        }

        /// <summary>
        /// The snapshot's first aHeight lines from its TopLine, aUsedColumns pixels wide.
        /// </summary>
        public static void WritePixels4BppCircular(this ExclusiveNativeSnapshootBuffer aSnapshot, ref nqDynamicWriteableBitmap aBitmap, int aUsedColumns, int aHeight)
        {
            Write(aSnapshot, aBitmap, 0, 0, aUsedColumns * 4, aHeight);
        }

        /// <summary>
        /// The buffer's used area (one byte a pixel) as an 8-bit palette image.
        /// </summary>
        public static void Create8BitIndexedImage(this ExclusiveNativeBuffer aBuffer, BitmapPalette aPalette, ref nqDynamicWriteableBitmap aBitmap, int aDpiX, int aDpiY)
        {
            Create(aBuffer, ref aBitmap, aDpiX, aDpiY, PixelFormats.Indexed8, aPalette, 1);
        }

        /// <summary>
        /// The buffer's used area (32-bit pixels) as a Bgr32 image.
        /// </summary>
        public static void CreateBgr32Image(this ExclusiveNativeBuffer aBuffer, ref nqDynamicWriteableBitmap aBitmap, int aDpiX, int aDpiY)
        {
            Create(aBuffer, ref aBitmap, aDpiX, aDpiY, PixelFormats.Bgr32, null, 4);
        }

        private static void Create(ExclusiveNativeBuffer aBuffer, ref nqDynamicWriteableBitmap aBitmap, int aDpiX, int aDpiY, PixelFormat aFormat, BitmapPalette aPalette, int aBytesPerPixel)
        {
            if (aBitmap == null)
                aBitmap = new nqDynamicWriteableBitmap(aBuffer.ColumnsInUse, aBuffer.RowsInUse, aDpiX, aDpiY, aFormat, aPalette);
            else
                aBitmap.ReArrangeWithTolerance(aBuffer.ColumnsInUse, aBuffer.RowsInUse, aDpiX, aDpiY, aFormat, aPalette);
            Write(aBuffer, aBitmap, 0, 0, aBuffer.ColumnsInUse * aBytesPerPixel, aBuffer.RowsInUse);
        }

        private static void Write(ExclusiveNativeBuffer aBuffer, nqDynamicWriteableBitmap aBitmap, int aLeftByte, int aTopLine, int aWidthBytes, int aHeight)
        {
            byte[] pixels = new byte[aWidthBytes * aHeight];
            aBuffer.ReadRectangle(aLeftByte, aTopLine, aWidthBytes, aHeight, pixels);
            aBitmap.WritePixels(aWidthBytes / (aBitmap.Source.Format.BitsPerPixel / 8), aHeight, pixels, aWidthBytes);
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Native
{
  /// <summary>
  /// Bitmaps made from and copied into the buffer.
  /// </summary>
  public partial class ExclusiveNativeBuffer
  {
    public Bitmap ToBitmap( bool aVMirror )
    {
      return ToBitmap( aVMirror, null, null );
    }

    /// <summary>
    /// The used columns of the rows from aFromLine (default 0) up to aToLinePlus1 (default
    /// RowsInUse), the pixels taken as they are (32-bit RGB).
    /// </summary>
    public Bitmap ToBitmap( bool aVMirror, int? aFromLine, int? aToLinePlus1 )
    {
      int from = aFromLine ?? 0;
      int to = aToLinePlus1 ?? RowsInUse;
      return Render( ColumnsInUse, to - from, 0, from, aVMirror, v => v );
    }

    /// <summary>
    /// The given columns and rows from the top left corner, whatever ColumnsInUse and RowsInUse say.
    /// </summary>
    public Bitmap ToBitmapCR( int columnsInUse, int rowsInUse )
    {
      return Render( columnsInUse, rowsInUse, 0, 0, false, v => v );
    }

    /// <summary>
    /// One value a pixel (a single channel) shown as gray, values above 255 as 255.
    /// </summary>
    public Bitmap AsGrayscaleToBitmap( bool aVMirror )
    {
      return Render( ColumnsInUse, RowsInUse, 0, 0, aVMirror, v => Gray( Math.Min( Math.Max( v, 0 ), 255 ) ) );
    }

    /// <summary>
    /// A compact byte channel (four pixels a 32-bit word, the left one in the low byte) shown as
    /// gray: aDestWidth by aDestHeight pixels from pixel column aSrcLeftBound on, each value divided
    /// by aScaleFactor.
    /// </summary>
    public unsafe Bitmap AsGrayscaleToBitmapUnsigned( int aDestWidth, int aDestHeight, int aSrcLeftBound, int aScaleFactor, bool aVMirror )
    {
      return RenderBytes( aDestWidth, aDestHeight, aSrcLeftBound, aVMirror, this, this, this, aScaleFactor );
    }

    private static int Gray( int value )
    {
      return (value << 16) | (value << 8) | value;
    }

    /// <summary>
    /// Renders aWidth by aHeight pixels starting at (aLeft, aTop), converting each 32-bit value.
    /// </summary>
    private unsafe Bitmap Render( int aWidth, int aHeight, int aLeft, int aTop, bool aVMirror, Func<int, int> aConvert )
    {
      Bitmap bmp = new Bitmap( aWidth, aHeight, PixelFormat.Format32bppRgb );
      BitmapData data = bmp.LockBits( new Rectangle( 0, 0, aWidth, aHeight ), ImageLockMode.WriteOnly, bmp.PixelFormat );
      Lock();
      try
      {
        int* src = (int*)MemoryPtr.ToPointer();
        for (int v = 0; v < aHeight; v++)
        {
          int* dst = (int*)((byte*)data.Scan0 + data.Stride * (aVMirror ? aHeight - 1 - v : v));
          int* row = src + Width * (aTop + v) + aLeft;
          for (int h = 0; h < aWidth; h++)
            dst[h] = aConvert( row[h] );
        }
      }
      finally
      {
        Unlock();
        bmp.UnlockBits( data );
      }
      return bmp;
    }

    /// <summary>
    /// Renders three compact byte channels (the same buffer three times gives gray).
    /// </summary>
    internal static unsafe Bitmap RenderBytes( int aWidth, int aHeight, int aLeft, bool aVMirror,
      ExclusiveNativeBuffer aRed, ExclusiveNativeBuffer aGreen, ExclusiveNativeBuffer aBlue, int aScaleFactor )
    {
      Bitmap bmp = new Bitmap( aWidth, aHeight, PixelFormat.Format32bppRgb );
      BitmapData data = bmp.LockBits( new Rectangle( 0, 0, aWidth, aHeight ), ImageLockMode.WriteOnly, bmp.PixelFormat );
      ExclusiveNativeBuffer[] channels = aRed == aGreen && aGreen == aBlue
        ? new[] { aRed } : new[] { aRed, aGreen, aBlue };
      foreach (var channel in channels) channel.Lock();
      try
      {
        byte* r = (byte*)aRed.MemoryPtr.ToPointer();
        byte* g = (byte*)aGreen.MemoryPtr.ToPointer();
        byte* b = (byte*)aBlue.MemoryPtr.ToPointer();
        int rowBytes = aRed.Width * aRed.BytesPerPixel;
        for (int v = 0; v < aHeight; v++)
        {
          int* dst = (int*)((byte*)data.Scan0 + data.Stride * (aVMirror ? aHeight - 1 - v : v));
          for (int h = 0; h < aWidth; h++)
          {
            int i = rowBytes * v + aLeft + h;
            dst[h] = ((r[i] / aScaleFactor) << 16) | ((g[i] / aScaleFactor) << 8) | (b[i] / aScaleFactor);
          }
        }
      }
      finally
      {
        foreach (var channel in channels) channel.Unlock();
        bmp.UnlockBits( data );
      }
      return bmp;
    }

    /// <summary>
    /// Copies an ARGB bitmap into the buffer (as many rows and columns as both hold) and marks
    /// that area as used.
    /// </summary>
    public unsafe void FromBitmapARGB( Bitmap aBitmap )
    {
      int width = Math.Min( aBitmap.Width, Width );
      int height = Math.Min( aBitmap.Height, Height );
      BitmapData data = aBitmap.LockBits( new Rectangle( 0, 0, width, height ), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb );
      Lock();
      try
      {
        int* dst = (int*)MemoryPtr.ToPointer();
        for (int v = 0; v < height; v++)
        {
          int* src = (int*)((byte*)data.Scan0 + data.Stride * v);
          for (int h = 0; h < width; h++)
            dst[Width * v + h] = src[h];
        }
        ColumnsInUse = width;
        RowsInUse = height;
      }
      finally
      {
        Unlock();
        aBitmap.UnlockBits( data );
      }
    }
  }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Native
{
  /// <summary>
  /// Whole buffers and lines of a buffer: clearing, cloning, copying lines and pixels from and to
  /// native memory and bitmaps. Lines of a circular buffer count from its TopLine round the ring.
  /// </summary>
  public partial class ExclusiveNativeBuffer
  {
    /// <summary>
    /// A buffer with aMarginRows rows of memory before its row 0 and after its last row, so
    /// lines from -aMarginRows up to Height + aMarginRows can be read and written, e.g. the
    /// lines before and after the repeats of a reference image.
    /// </summary>
    public ExclusiveNativeBuffer( int number, int width, int height, int marginRows )
      : this( number, width * (height + 2 * marginRows) * mBytesPerPixel )
    {
      mWidth = width;
      mHeight = height;
      mNativeAlignedResource += marginRows * width * mBytesPerPixel;
      mSize = width * height * mBytesPerPixel;
      mMarginRows = marginRows;
    }

    private readonly int mMarginRows;

    /// <summary>
    /// Whether a line of this buffer can be read or written: any line of a circular buffer, else
    /// the rows and the margins before and after them.
    /// </summary>
    private bool HasLine( int aLine )
    {
      return mIsCircular || (aLine >= -mMarginRows && aLine < mHeight + mMarginRows);
    }

    /// <summary>
    /// Sets every byte to 0.
    /// </summary>
    public unsafe void Clear()
    {
      ClearRows( 0, mHeight );
    }

    /// <summary>
    /// Sets the rows in use to 0, so the next use starts empty.
    /// </summary>
    public void ClearUsedLines()
    {
      ClearRows( 0, Math.Min( RowsInUse, mHeight ) );
    }

    private unsafe void ClearRows( int aFirstRow, int aRows )
    {
      byte* start = (byte*)mNativeAlignedResource.ToPointer() + (long)aFirstRow * Stride;
      for (long i = 0; i < (long)aRows * Stride; i++)
        start[i] = 0;
    }

    /// <summary>
    /// Copies the source's pixels and its used area into the destination (as many bytes as both
    /// hold), so a thread may work on the copy while the source is replaced.
    /// </summary>
    public static void CloneData( ExclusiveNativeBuffer aSource, ExclusiveNativeBuffer aDestination )
    {
      aDestination.CopyContent( aSource );
      aDestination.ColumnsInUse = aSource.ColumnsInUse;
      aDestination.RowsInUse = aSource.RowsInUse;
      aDestination.TopLine = aSource.TopLine;
    }

    /// <summary>
    /// The row in memory of a line: lines of a circular buffer start at TopLine and wrap.
    /// </summary>
    private int RowOfLine( int aLine )
    {
      return mIsCircular ? (TopLine + aLine) & CircularRowsMask : aLine;
    }

    /// <summary>
    /// Copies aRows lines of the source from line aSourceLine on into this buffer from line
    /// aDestinationLine on, each row shifted aXOffset pixels to the left (to the right when
    /// negative); pixels the shift leaves uncovered and lines outside either buffer are skipped.
    /// </summary>
    public unsafe void CopyLines( ExclusiveNativeBuffer aSource, int aXOffset, int aSourceLine, int aDestinationLine, int aRows )
    {
      int* src = (int*)aSource.mNativeAlignedResource.ToPointer();
      int* dst = (int*)mNativeAlignedResource.ToPointer();
      for (int r = 0; r < aRows; r++)
      {
        int s = aSourceLine + r, d = aDestinationLine + r;
        if (!aSource.HasLine( s ) || !HasLine( d ))
          continue;
        int* srcRow = src + (long)aSource.RowOfLine( s ) * aSource.mWidth;
        int* dstRow = dst + (long)RowOfLine( d ) * mWidth;
        for (int x = 0; x < mWidth; x++)
        {
          int sx = x + aXOffset;
          if (sx >= 0 && sx < aSource.mWidth)
            dstRow[x] = srcRow[sx];
        }
      }
    }

    /// <summary>
    /// Copies the bitmap's rows into the buffer, bitmap row r to buffer row r + aVShift (rows
    /// that fall before the buffer's margin are skipped), as many rows and columns as both hold, and
    /// marks the columns copied as used.
    /// </summary>
    public unsafe void FromBitmap( Bitmap aBitmap, int aVShift )
    {
      int width = Math.Min( aBitmap.Width, mWidth );
      BitmapData data = aBitmap.LockBits( new Rectangle( 0, 0, aBitmap.Width, aBitmap.Height ), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb );
      try
      {
        int* dst = (int*)mNativeAlignedResource.ToPointer();
        for (int r = Math.Max( 0, -aVShift - mMarginRows ); r < aBitmap.Height && HasLine( r + aVShift ); r++)
        {
          int* src = (int*)((byte*)data.Scan0 + data.Stride * r);
          for (int h = 0; h < width; h++)
            dst[(long)mWidth * (r + aVShift) + h] = src[h];
        }
        ColumnsInUse = width;
      }
      finally
      {
        aBitmap.UnlockBits( data );
      }
    }

    /// <summary>
    /// Renders lines aFromLine (default 0) to aToLinePlus1 (default RowsInUse) and columns
    /// aFromColumn (default 0) to aToColumnPlus1 (default ColumnsInUse) into aBitmap, which is
    /// made anew unless it already has that size.
    /// </summary>
    public unsafe void ToBitmap2( ref Bitmap aBitmap, bool aVMirror, int? aFromLine, int? aToLinePlus1, int? aFromColumn, int? aToColumnPlus1 )
    {
      int top = aFromLine ?? 0, left = aFromColumn ?? 0;
      int height = (aToLinePlus1 ?? RowsInUse) - top, width = (aToColumnPlus1 ?? ColumnsInUse) - left;
      if (aBitmap == null || aBitmap.Width != width || aBitmap.Height != height || aBitmap.PixelFormat != PixelFormat.Format32bppRgb)
      {
        aBitmap?.Dispose();
        aBitmap = new Bitmap( width, height, PixelFormat.Format32bppRgb );
      }
      BitmapData data = aBitmap.LockBits( new Rectangle( 0, 0, width, height ), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb );
      try
      {
        int* src = (int*)mNativeAlignedResource.ToPointer();
        for (int v = 0; v < height; v++)
        {
          int* dst = (int*)((byte*)data.Scan0 + data.Stride * (aVMirror ? height - 1 - v : v));
          int* row = src + (long)RowOfLine( top + v ) * mWidth + left;
          for (int h = 0; h < width; h++)
            dst[h] = row[h];
        }
      }
      finally
      {
        aBitmap.UnlockBits( data );
      }
    }

    /// <summary>
    /// Copies aHeight lines from line aTopLine on (round the ring for a circular buffer), of each
    /// aWidthBytes bytes from byte aLeftByte on, into aDestination one row after the other.
    /// </summary>
    public void ReadRectangle( int aLeftByte, int aTopLine, int aWidthBytes, int aHeight, byte[] aDestination )
    {
      for (int y = 0; y < aHeight; y++)
        Marshal.Copy( mNativeAlignedResource + RowOfLine( aTopLine + y ) * Stride + aLeftByte, aDestination, y * aWidthBytes, aWidthBytes );
    }

    /// <summary>
    /// Copies the whole buffer (Width x Height pixels) to native memory, e.g. a bitmap's pixels.
    /// </summary>
    public void ToIntPtr( IntPtr aDestination )
    {
      byte[] bytes = new byte[(long)mWidth * mHeight * mBytesPerPixel];
      Marshal.Copy( mNativeAlignedResource, bytes, 0, bytes.Length );
      Marshal.Copy( bytes, 0, aDestination, bytes.Length );
    }

    /// <summary>
    /// Fills the whole buffer from native memory, e.g. a camera image of the buffer's size.
    /// </summary>
    public unsafe void FromIntPtr( IntPtr aSource )
    {
      long bytes = (long)mWidth * mHeight * mBytesPerPixel;
      Buffer.MemoryCopy( aSource.ToPointer(), mNativeAlignedResource.ToPointer(), bytes, bytes );
    }
  }

  public partial class ExclusiveNativeSnapshootBuffer
  {
    /// <summary>
    /// Moves the snapshot aLines lines down the ring (up when negative).
    /// </summary>
    public void Shift( int aLines )
    {
      TopLine = (int)ApplyOffset( TopLine, aLines );
    }

    /// <summary>
    /// How many lines aLine lies after aFromLine on the ring, from 0 to Height - 1.
    /// </summary>
    public int GetCircularLinesDiff( int aLine, int aFromLine )
    {
      return (aLine - aFromLine) & CircularRowsMask;
    }

    /// <summary>
    /// The signed distance of aLine from aFromLine on the ring: negative when aLine lies less than
    /// half the ring before it.
    /// </summary>
    public int GetLinesDiff( int aLine, int aFromLine )
    {
      int diff = GetCircularLinesDiff( aLine, aFromLine );
      return diff >= Height / 2 ? diff - Height : diff;
    }
  }
}

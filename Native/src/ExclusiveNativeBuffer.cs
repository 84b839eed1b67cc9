/*
 * Holds one block of unmanaged memory, aligned to 16 bytes and sized for a width-by-height image
 * of four-byte pixels, with a single-owner lock flag guarding it. Callers must call Lock before
 * they read MemoryPtr and Unlock afterwards; a second Lock, or an Unlock without a Lock, throws
 * instead of waiting. Bitmap import copies pixels in, optionally mirrored and shifted, and sets
 * the in-use column and row counts that ToBitmap later uses to size its output. Dispose or the
 * finalizer frees the raw allocation.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace Native
{
  public partial class ExclusiveNativeBuffer : IDisposable
  {
    static int mBytesPerPixel = 4;
    /// <summary>
    /// 0 means free and 1 means held; only the Interlocked calls in Lock and Unlock change it.
    /// </summary>
    private long mProtector = 0;
    private IntPtr mNativeResource = IntPtr.Zero;
    /// <summary>
    /// Points inside the raw block and is handed out by MemoryPtr; only mNativeResource is ever
    /// freed.
    /// </summary>
    private IntPtr mNativeAlignedResource = IntPtr.Zero;
    private int mNumber = -1;
    private int mWidth = 0;
    private int mHeight = 0;
    private int mSize = 0;

    // Some arbitrary data to be stored in that buffer ( I know this is very ugly, however... )
    public int ColumnsInUse = 0;
    public int RowsInUse = 0;
    public Int64 PosIndex = 0;
    public bool UseShadowBuffer = false;
    public Object Tag;

    #region construction / destruction
    protected ExclusiveNativeBuffer(int number, int size)
    {
      mSize = size;
      mNumber = number;
      // The 15 extra bytes ensure that rounding up to the next 16-byte boundary still leaves size
      // usable bytes.
      mNativeResource = Marshal.AllocHGlobal( size + 15 );
      // Alignment auf 128bit
      Int64 val = (Int64)mNativeResource.ToInt64();
      Int64 aligned = (val & ~15);
      // Example: address 0x1003 masks to 0x1000, which differs, so it becomes 0x1010, 13 bytes in;
      // an already aligned address is kept as is.
      if (aligned != val) aligned += 16;
      mNativeAlignedResource = new IntPtr( aligned );
    }

    public ExclusiveNativeBuffer(int number, int width, int height)
      : this( number, width * height * mBytesPerPixel )
    {
      mWidth = width;
      mHeight = height;
    }
    #endregion

    #region own helper functions
    /// <summary>
    /// Source rows are indexed Width ints apart, so the bitmap must be 32 bits per pixel and at
    /// least this buffer's size, with rows exactly Width*4 bytes long.
    /// </summary>
    unsafe internal void _FromBitmap( Bitmap aBitmap, bool aVMirror, bool aHMirror, int aHShift, int aVShift )
    {
      // Get the native int gfx buffer
      var lDest = this;
      var Rect = new Rectangle( 0, 0, lDest.Width, lDest.Height );
      var bmpData = aBitmap.LockBits( Rect, ImageLockMode.ReadOnly, aBitmap.PixelFormat );
      {
        lDest.Lock();
        {
          int* pSrcArea = (int*)bmpData.Scan0.ToPointer();
          int* pDstArea = (int*)lDest.MemoryPtr.ToPointer();

          // Bitmap copy
          int fromH, toH;
          int fromV, toV;
          // Lets determine the region to be shifted and copied
          if (!aHMirror)
          {
            fromH = 0; toH = lDest.Width;
          }
          else if (aHShift < 0)
          {
            fromH = -aHShift; toH = lDest.Width;
          }
          else
          {
            fromH = 0; toH = lDest.Width - aHShift;
          }
          if (!aVMirror)
          {
            fromV = 0; toV = lDest.Height;
          }
          else if (aVShift < 0)
          {
            fromV = -aVShift; toV = lDest.Height;
          }
          else
          {
            fromV = 0; toV = lDest.Height - aVShift;
          }

          for (int v = fromV; v < toV; v++)
          {
            for (int h = fromH; h < toH; h++)
            {
              if (!aVMirror && !aHMirror)
              {
                pDstArea[lDest.Width * v + h] = pSrcArea[lDest.Width * v + h];
              }
              else if (!aVMirror && aHMirror)
              {
                pDstArea[lDest.Width * v + h] = pSrcArea[lDest.Width * v + lDest.Width - h - 1 - aHShift];
              }
              else if (aVMirror && !aHMirror)
              {
                pDstArea[lDest.Width * v + h] = pSrcArea[lDest.Width * (lDest.Height - v - 1 - aVShift) + h];
              }
              else
              {
                pDstArea[lDest.Width * v + h] = pSrcArea[lDest.Width * (lDest.Height - v - 1 - aVShift) + lDest.Width - h - 1 - aHShift];
              }
            }
          }
        }
        // The whole buffer is marked in use even when a shift left edge pixels untouched.
        lDest.ColumnsInUse = lDest.Width;
        lDest.RowsInUse = lDest.Height;
        lDest.Unlock();
      }
      aBitmap.UnlockBits( bmpData );
    }
    #endregion

    #region Test helpers
    public void FromBitmap( Bitmap aBitmap )
    {
      _FromBitmap( aBitmap, false, false, 0, 0 );
    }

    public void FromBitmap( Bitmap aBitmap, bool aVMirror, bool aHMirror, int aHShift, int aVShift )
    {
      _FromBitmap( aBitmap, aVMirror, aHMirror, aHShift, aVShift );
    }

    /// <summary>
    /// Fills every pixel with a random value from aMinValue to below aMaxValue.
    /// </summary>
    public unsafe void RandomInt32Fill( int aMinValue, int aMaxValue )
    {
      Random random = new Random();
      int* pixel = (int*)mNativeAlignedResource.ToPointer();
      // Covers the whole buffer, and it writes through the aligned pointer without taking the
      // lock.
      for (int i = 0; i < mSize / 4; i++)
        pixel[i] = random.Next( aMinValue, aMaxValue );
    }

    public unsafe Bitmap ToBitmap()
    {
      // With zero in-use columns or rows, the Bitmap constructor throws. The buffer is read with
      // Width as its row length, so a smaller in-use region is cut from the top-left corner.
      Bitmap bmp = new Bitmap( ColumnsInUse, RowsInUse, PixelFormat.Format32bppRgb );
      Rectangle Rect = new Rectangle( 0, 0, ColumnsInUse, RowsInUse );
      BitmapData bmpData = bmp.LockBits( Rect, ImageLockMode.WriteOnly, bmp.PixelFormat );
      {
        Lock();

        // Here pSrcArea points into the bitmap being written and pDstArea into this buffer.
        int* pSrcArea = (int*)bmpData.Scan0.ToPointer();
        int* pDstArea = (int*)this.MemoryPtr.ToPointer();

        // Copy buffer
        for (int v = 0; v < RowsInUse; v++)
        {
          for (int h = 0; h < ColumnsInUse; h++)
          {
            int dstIndex = this.Width * v + h;
            int srcIndex = bmp.Width * v + h;
            pSrcArea[srcIndex] = pDstArea[dstIndex];
          }
        }
        Unlock();
      }
      bmp.UnlockBits( bmpData );
      return bmp;
    }
    #endregion

    #region properties
    public int Number
    {
      get { return mNumber; }
    }

    public void Lock()
    {
      // Sets the flag to 1 only if it was 0, so exactly one caller succeeds and every other caller
      // gets an exception at once.
      if (Interlocked.CompareExchange( ref mProtector, 1, 0 ) != 0)
      {
        throw new Exception( "Ressource is already locked." );
      }
    }

    public void Unlock()
    {
      // Clears the flag only if it is currently held.
      if (Interlocked.CompareExchange( ref mProtector, 0, 1 ) != 1)
      {
        throw new Exception( "Ressource is not locked." );
      }
    }

    public bool IsLocked
    {
      get { return Interlocked.Read( ref mProtector ) == 1; }
    }

    public int Width
    {
      get { return mWidth; }
    }

    public int Height
    {
      get { return mHeight; }
    }

    public int BytesPerPixel
    {
      get { return mBytesPerPixel; }
    }

    /// <summary>
    /// Bytes from one row to the next.
    /// </summary>
    public int Stride
    {
      // There is no row padding, so rows follow each other directly in memory.
      get { return mWidth * mBytesPerPixel; }
    }
    #endregion


    #region destruct
    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    ~ExclusiveNativeBuffer()
    {
      Dispose( false );
    }

    #region access to buffer pointer
    public IntPtr MemoryPtr
    {
      get
      {
        // In this case we are not thread safe here, but it is better to make sure that we do not return a null ptr.
        // Using the lock functions we can safely determine thatis someone else is using the buffer
        if (Interlocked.Read( ref mProtector ) == 1)
          return mNativeAlignedResource;
        else
          throw new Exception( "Access to unlocked ressource is prohibited." );
      }
    }
    #endregion

    private void Dispose(bool disposing)
    {
      if (mNativeResource != IntPtr.Zero)
      {
        Marshal.FreeHGlobal( mNativeResource );
        // Resetting the pointer makes a second Dispose, or a finalizer run after Dispose, do
        // nothing.
        mNativeResource = IntPtr.Zero;
      }
    }
    #endregion
  }
}

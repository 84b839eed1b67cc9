using System;
using System.Threading;

namespace Native
{
  /// <summary>
  /// Copying the pixels of one buffer into another, and releasing a lock that may not be held.
  /// </summary>
  public partial class ExclusiveNativeBuffer
  {
    /// <summary>
    /// Releases the lock if it is held; true when it was.
    /// </summary>
    public bool TryUnlock()
    {
      return Interlocked.CompareExchange( ref mProtector, 0, 1 ) == 1;
    }

    /// <summary>
    /// Copies the source's bytes, as many as both buffers hold. The source needs no lock: the
    /// caller makes sure nobody writes it meanwhile.
    /// </summary>
    public unsafe void CopyContent(ExclusiveNativeBuffer aSource)
    {
      long bytes = Math.Min( mSize, aSource.mSize );
      Buffer.MemoryCopy( aSource.mNativeAlignedResource.ToPointer(), mNativeAlignedResource.ToPointer(), mSize, bytes );
    }

    /// <summary>
    /// Copies the source's rows shifted aXOffset pixels to the right (left when negative); the
    /// pixels the shift leaves uncovered become 0. Example: offset 2 puts source pixel 0 of a row
    /// at pixel 2.
    /// </summary>
    public unsafe void CopyContentWithOffset(ExclusiveNativeBuffer aSource, int aXOffset)
    {
      uint* src = (uint*)aSource.mNativeAlignedResource.ToPointer();
      uint* dst = (uint*)mNativeAlignedResource.ToPointer();
      int rows = Math.Min( mHeight, aSource.mHeight );
      for (int y = 0; y < rows; y++)
      {
        for (int x = 0; x < mWidth; x++)
        {
          int sx = x - aXOffset;
          dst[y * mWidth + x] = (sx >= 0 && sx < aSource.mWidth) ? src[y * aSource.mWidth + sx] : 0u;
        }
      }
    }
  }
}

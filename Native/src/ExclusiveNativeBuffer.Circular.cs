namespace Native
{
  /// <summary>
  /// Circular use of the buffer: its rows as a ring of lines.
  /// </summary>
  public partial class ExclusiveNativeBuffer
  {
    private bool mIsCircular;

    /// <summary>
    /// First row of the data held, in a circular buffer the row the ring currently starts at.
    /// </summary>
    public int TopLine = 0;

    public ExclusiveNativeBuffer(int number, int width, int height, bool isCircular)
      : this( number, width, height )
    {
      mIsCircular = isCircular;
    }

    /// <summary>
    /// A buffer over the same memory as aRing (nothing is copied or freed by it), with a lock of
    /// its own.
    /// </summary>
    protected ExclusiveNativeBuffer(ExclusiveNativeBuffer aRing)
    {
      mRing = aRing;
      mNumber = aRing.mNumber;
      mWidth = aRing.mWidth;
      mHeight = aRing.mHeight;
      mSize = aRing.mSize;
      mNativeAlignedResource = aRing.mNativeAlignedResource;
      mIsCircular = true;
    }

    /// <summary>
    /// Keeps the ring whose memory a snapshot uses from being finalized while the snapshot lives.
    /// </summary>
    private readonly ExclusiveNativeBuffer mRing;

    /// <summary>
    /// sizeY lines of this ring from line startY on, as a snapshot over the ring's own memory: its
    /// TopLine is startY wrapped round the ring, its RowsInUse sizeY.
    /// </summary>
    public ExclusiveNativeSnapshootBuffer CreateCircularSnapShot(int startY, int sizeY)
    {
      return new ExclusiveNativeSnapshootBuffer( this ) { TopLine = startY & CircularRowsMask, RowsInUse = sizeY };
    }

    /// <summary>
    /// A circular buffer's rows form a ring: a line number wraps to a row through CircularRowsMask.
    /// </summary>
    public bool IsCircular
    {
      get { return mIsCircular; }
    }

    /// <summary>
    /// Height - 1 for a circular buffer, whose Height is then a power of two, so line &amp; mask is
    /// the row of a line; all bits for other buffers, so masking leaves a line as it is.
    /// </summary>
    public int CircularRowsMask
    {
      get { return mIsCircular ? mHeight - 1 : -1; }
    }
  }
}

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

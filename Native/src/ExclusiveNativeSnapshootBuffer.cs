namespace Native
{
  /// <summary>
  /// A circular buffer holding a snapshot of the lines of a ring: RowsInUse lines from TopLine on.
  /// </summary>
  public partial class ExclusiveNativeSnapshootBuffer : ExclusiveNativeBuffer
  {
    /// <summary>
    /// The height must be a power of two for the lines to wrap correctly.
    /// </summary>
    public ExclusiveNativeSnapshootBuffer(int number, int width, int height)
      : base( number, width, height, true )
    {
    }

    internal ExclusiveNativeSnapshootBuffer(ExclusiveNativeBuffer aRing)
      : base( aRing )
    {
    }

    /// <summary>
    /// The row after the last line held.
    /// </summary>
    public long NextLine
    {
      get { return ApplyOffset( TopLine, RowsInUse ); }
    }

    /// <summary>
    /// The row aOffset lines after aLine (before it when negative), wrapped round the ring.
    /// </summary>
    public long ApplyOffset(long aLine, long aOffset)
    {
      return (aLine + aOffset) & CircularRowsMask;
    }
  }
}

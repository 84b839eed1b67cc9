using System.Drawing;

namespace Native
{
  /// <summary>
  /// A set of buffers that hold the channels of one image.
  /// </summary>
  public interface IExclusiveNativeBufferTuple
  {
  }

  /// <summary>
  /// The red, green and blue channels of one image, one buffer each.
  /// </summary>
  public class ExclusiveNativeBufferRGBTuple : IExclusiveNativeBufferTuple
  {
    public ExclusiveNativeBuffer R;
    public ExclusiveNativeBuffer G;
    public ExclusiveNativeBuffer B;

    public ExclusiveNativeBufferRGBTuple(ExclusiveNativeBuffer r, ExclusiveNativeBuffer g, ExclusiveNativeBuffer b)
    {
      R = r;
      G = g;
      B = b;
    }

    /// <summary>
    /// The used area of the channels, as the red one says.
    /// </summary>
    public int ColumnsInUse
    {
      get { return R.ColumnsInUse; }
    }

    public int RowsInUse
    {
      get { return R.RowsInUse; }
    }

    /// <summary>
    /// An RGB bitmap of aDestWidth by aDestHeight pixels from three compact byte channels (four
    /// pixels a 32-bit word, the left one in the low byte), from pixel column aSrcLeftBound on,
    /// each value divided by aScaleFactor.
    /// </summary>
    public static Bitmap CreateBitmapFromChannelsUnsignedByte(int aDestWidth, int aDestHeight, int aSrcLeftBound,
      ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, int aScaleFactor)
    {
      return ExclusiveNativeBuffer.RenderBytes( aDestWidth, aDestHeight, aSrcLeftBound, false,
        aSrcRedBuffer, aSrcGreenBuffer, aSrcBlueBuffer, aScaleFactor );
    }
  }

  /// <summary>
  /// The gray channel of an image beside its red, green and blue ones.
  /// </summary>
  public class ExclusiveNativeBufferGrRGBTuple : ExclusiveNativeBufferRGBTuple
  {
    public ExclusiveNativeBuffer Gray;

    public ExclusiveNativeBufferGrRGBTuple(ExclusiveNativeBuffer gray, ExclusiveNativeBuffer r, ExclusiveNativeBuffer g, ExclusiveNativeBuffer b)
      : base( r, g, b )
    {
      Gray = gray;
    }
  }
}

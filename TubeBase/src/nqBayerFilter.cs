using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// How a camera's Bayer pattern is turned into colour pixels.
    /// </summary>
    public class nqBayerFilter
    {
        public nqEye.nqEyeColorConverter ColorConversionMode = nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3;
    }
}

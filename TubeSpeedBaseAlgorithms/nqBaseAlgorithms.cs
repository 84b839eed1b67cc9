using System;

namespace TubeSpeedBaseAlgorithms
{
    /// <summary>
    /// Overlay images of 32-bit BGRA pixels, aWidth pixels a row: what is not black is shown.
    /// </summary>
    public static class nqBaseAlgorithms
    {
        /// <summary>
        /// Every pixel with a colour (not black) becomes aColor (ARGB); black stays black.
        /// </summary>
        public static unsafe void MultiColorToSpecificColor(IntPtr aSource, IntPtr aTarget, int aWidth, int aRows, uint aColor)
        {
            uint* source = (uint*)aSource, target = (uint*)aTarget;
            for (long i = 0; i < (long)aWidth * aRows; i++)
                target[i] = (source[i] & 0x00ffffff) != 0 ? aColor : source[i];
        }

        /// <summary>
        /// Pixels with a colour become opaque, black ones transparent.
        /// </summary>
        public static unsafe void SetAlphaWhereColor(IntPtr aSource, IntPtr aTarget, int aWidth, int aRows)
        {
            uint* source = (uint*)aSource, target = (uint*)aTarget;
            for (long i = 0; i < (long)aWidth * aRows; i++)
            {
                uint color = source[i] & 0x00ffffff;
                target[i] = color != 0 ? color | 0xff000000 : 0;
            }
        }
    }
}

namespace AuxiliaryFunctions.Convert
{
    /// <summary>
    /// Conversions of 32-bit ARGB pixels (alpha in the top byte, blue in the lowest).
    /// </summary>
    public static class Color
    {
        public static void FromUIntToArgb(uint value, out byte a, out byte r, out byte g, out byte b)
        {
            a = (byte)(value >> 24);
            r = (byte)(value >> 16);
            g = (byte)(value >> 8);
            b = (byte)value;
        }

        public static uint FromArgbToUInt(byte a, byte r, byte g, byte b)
        {
            return (uint)(a << 24 | r << 16 | g << 8 | b);
        }

        /// <summary>
        /// The luma of the pixel (ITU-R BT.601 weights), 0 to 255; alpha is ignored.
        /// </summary>
        public static double FromUIntToGrayscale(uint value)
        {
            return 0.299 * (byte)(value >> 16) + 0.587 * (byte)(value >> 8) + 0.114 * (byte)value;
        }
    }
}

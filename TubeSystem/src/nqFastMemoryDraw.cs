using System;

namespace TubeSystem
{
    /// <summary>
    /// Draws straight into 32-bit pixel buffers (4 bytes a pixel, rows of the given width).
    /// </summary>
    public static class nqFastMemoryDraw
    {
        /// <summary>
        /// Which colour a drawing is made in: rgb is white (all three channels), spp red only.
        /// </summary>
        public enum DrawSlot
        {
            rgb,
            spp,
        }

        public const int SegmentDigitWidth = 5;
        public const int SegmentDigitHeight = 9;

        // Segments a..g of the digits 0..9 (bit 0 = a top, b top right, c bottom right, d bottom,
        // e bottom left, f top left, g middle).
        private static readonly byte[] digitSegments = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

        /// <summary>
        /// Draws aValue as aDigits seven-segment decimal digits, leading zeros included and only
        /// the lowest digits if it has more, with aSpace pixels between digits. The top left corner
        /// is (aX, aY); each digit takes SegmentDigitWidth by SegmentDigitHeight pixels.
        /// </summary>
        public static unsafe void DrawSegmentCode(IntPtr aBuffer, int aWidth, int aX, int aY, long aValue,
            int aDigits, int aSpace, DrawSlot aSlot = DrawSlot.rgb)
        {
            int color = aSlot == DrawSlot.rgb ? 0x00FFFFFF : 0x00FF0000;
            int* pixels = (int*)aBuffer.ToPointer();
            long value = Math.Abs(aValue);
            for (int digit = aDigits - 1; digit >= 0; digit--)
            {
                int segments = digitSegments[value % 10];
                value /= 10;
                int left = aX + digit * (SegmentDigitWidth + aSpace);
                int right = left + SegmentDigitWidth - 1;
                int middle = aY + SegmentDigitHeight / 2;
                int bottom = aY + SegmentDigitHeight - 1;
                for (int x = left; x <= right; x++)
                {
                    if ((segments & 0x01) != 0) pixels[aY * aWidth + x] = color;
                    if ((segments & 0x40) != 0) pixels[middle * aWidth + x] = color;
                    if ((segments & 0x08) != 0) pixels[bottom * aWidth + x] = color;
                }
                for (int y = aY; y <= bottom; y++)
                {
                    bool upper = y <= middle;
                    bool lower = y >= middle;
                    if ((upper && (segments & 0x20) != 0) || (lower && (segments & 0x10) != 0)) pixels[y * aWidth + left] = color;
                    if ((upper && (segments & 0x02) != 0) || (lower && (segments & 0x04) != 0)) pixels[y * aWidth + right] = color;
                }
            }
        }

        /// <summary>
        /// Width (pixels) of one simulated sync LED.
        /// </summary>
        public const int LedWidth = 4;

        /// <summary>
        /// Draws four sync LEDs over the stripe's full height, the first at column aLedPosition and
        /// each next one aLedPositionShift further: white when on, black when off.
        /// </summary>
        public static unsafe void Draw4LEDOnOff(IntPtr aStripe, int aWidth, int aHeight, int aLedPosition, int aLedPositionShift,
            bool aLed1On, bool aLed2On, bool aLed3On, bool aLed4On)
        {
            bool[] leds = { aLed1On, aLed2On, aLed3On, aLed4On };
            int* pixels = (int*)aStripe.ToPointer();
            for (int led = 0; led < leds.Length; led++)
            {
                int left = aLedPosition + led * aLedPositionShift;
                for (int y = 0; y < aHeight; y++)
                    for (int x = Math.Max(0, left); x < Math.Min(aWidth, left + LedWidth); x++)
                        pixels[y * aWidth + x] = leds[led] ? 0x00FFFFFF : 0;
            }
        }

        /// <summary>
        /// Draws the low four bits of aCode on the four sync LEDs, bit 0 on the first.
        /// </summary>
        public static void DrawLEDCode(IntPtr aStripe, int aWidth, int aHeight, int aLedPosition, int aLedPositionShift, int aCode)
        {
            Draw4LEDOnOff(aStripe, aWidth, aHeight, aLedPosition, aLedPositionShift, (aCode & 1) != 0, (aCode & 2) != 0, (aCode & 4) != 0, (aCode & 8) != 0);
        }
    }
}

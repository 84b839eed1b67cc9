using System;

using Native;

namespace TubeBase
{
    /// <summary>
    /// The stripes of the cameras stored in the ring side by side: camera i's stripe fills the
    /// columns i * stripe width on, its lines (after the lines skipped at its top) the ring's rows
    /// from the camera's top line on, round the ring.
    /// </summary>
    public static partial class nqImaging
    {
        public static void CopyStripes(ExclusiveNativeSnapshootBuffer aRing, int[] aTopLines, IntPtr[] aStripes)
        {
            CopyStripes(aRing, aTopLines, aStripes, null);
        }

        /// <summary>
        /// As CopyStripes, each channel weighed by the camera's white balance (gain 128 is 1, the
        /// result at most 255): the table row of a stripe line is the line's row on the sensor, the
        /// stripe centred on the sensor and moved by the camera's stripe offset.
        /// </summary>
        public static void CopyStripesWithWhiteBalance(ExclusiveNativeSnapshootBuffer aRing, int[] aTopLines, IntPtr[] aStripes)
        {
            var tables = new ExclusiveNativeBuffer[aStripes.Length];
            for (int i = 0; i < tables.Length; i++)
                tables[i] = GD.Production.UseWhiteBalanceShadowBuffer[i] ? GD.Memory.WhiteBalanceShadowBuffer[i] : GD.Memory.WhiteBalanceBuffer[i];
            CopyStripes(aRing, aTopLines, aStripes, tables);
        }

        private static unsafe void CopyStripes(ExclusiveNativeSnapshootBuffer aRing, int[] aTopLines, IntPtr[] aStripes, ExclusiveNativeBuffer[] aTables)
        {
            int width = GD.Settings.StripeWidthPerCamera, height = GD.Settings.CameraStripeHeight_lines;
            using (new nqBufferLock(aRing))
            using (new nqBufferLock(aTables ?? new ExclusiveNativeBuffer[0]))
            {
                uint* ring = (uint*)aRing.MemoryPtr;
                for (int i = 0; i < aStripes.Length; i++)
                {
                    uint* stripe = (uint*)aStripes[i] + (long)GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe[i] * width;
                    ExclusiveNativeBuffer table = aTables?[i];
                    int tableTop = table == null ? 0 : Math.Max(0, Math.Min(table.Height - height,
                        (table.Height - height) / 2 + GD.Settings.StripeOffsets[i]));
                    for (int y = 0; y < height; y++)
                    {
                        uint* source = stripe + (long)y * width;
                        uint* target = ring + ((aTopLines[i] + y) & aRing.CircularRowsMask) * (long)aRing.Width + i * width;
                        if (table == null)
                        {
                            Buffer.MemoryCopy(source, target, width * 4L, width * 4L);
                            continue;
                        }
                        uint* gains = (uint*)table.MemoryPtr + (long)(tableTop + y) * table.Width;
                        for (int x = 0; x < width; x++)
                            target[x] = Weigh(source[x], gains[x], 0) | Weigh(source[x], gains[x], 8) | Weigh(source[x], gains[x], 16);
                    }
                }
            }
        }

        private static uint Weigh(uint aPixel, uint aGains, int aShift)
        {
            uint value = ((aPixel >> aShift) & 0xff) * ((aGains >> aShift) & 0xff) >> 7;
            return Math.Min(value, 0xffu) << aShift;
        }

        /// <summary>
        /// Blackens the lines aFirstLine up to aEndLine (not included) of a camera's stripe, aWidth
        /// pixels each: a defect made on purpose.
        /// </summary>
        public static unsafe void FillStripe(IntPtr aStripe, int aWidth, int aFirstLine, int aEndLine)
        {
            uint* pixels = (uint*)aStripe;
            for (long i = (long)aFirstLine * aWidth; i < (long)aEndLine * aWidth; i++)
                pixels[i] = 0;
        }
    }
}

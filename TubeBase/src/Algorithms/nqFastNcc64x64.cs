using System;

using Native;

namespace TubeBase
{
    /// <summary>
    /// The fine registration of a repeat on the reference: the registration sample zone of the
    /// reference (tsSettings.RegistrationSampleZoneWidth x Height pixels, gray) is looked for in
    /// the live repeat around the same place, within the zone's border, by normalised cross
    /// correlation; the best shift and its correlation (1 = the same picture) are the result.
    /// </summary>
    public class nqFastNcc64x64
    {
        private const int ZoneWidth = tsSettings.RegistrationSampleZoneWidth;
        private const int ZoneHeight = tsSettings.RegistrationSampleZoneHeight;

        private readonly double[] template = new double[ZoneWidth * ZoneHeight];
        private double templateNorm;
        private double[] live = new double[0];
        private int borderX, borderY;

        /// <summary>
        /// Takes the sample zone of the reference at (aX, aY): its gray values less their mean.
        /// </summary>
        public unsafe void SetupTemplateImage(ExclusiveNativeBuffer aReference, int aX, int aY)
        {
            using (new nqBufferLock(aReference))
            {
                int* pixels = (int*)aReference.MemoryPtr;
                for (int y = 0; y < ZoneHeight; y++)
                    for (int x = 0; x < ZoneWidth; x++)
                        template[y * ZoneWidth + x] = Gray(pixels, aReference.Width, aReference.Width, aY + y, aX + x);
            }
            double mean = 0;
            foreach (double value in template) mean += value;
            mean /= template.Length;
            templateNorm = 0;
            for (int i = 0; i < template.Length; i++)
            {
                template[i] -= mean;
                templateNorm += template[i] * template[i];
            }
        }

        /// <summary>
        /// Takes the live repeat's area where the zone is looked for: the zone at (aX, aY) (rows
        /// from the snapshot's top, round the ring) with the settings' border around it; pixels
        /// outside the image are black.
        /// </summary>
        public unsafe void SetupLiveImage(ExclusiveNativeSnapshootBuffer aLive, int aX, int aY)
        {
            borderX = GD.Settings.RegistrationSampleZoneBorderWidth;
            borderY = GD.Settings.RegistrationSampleZoneBorderHeight;
            int width = ZoneWidth + 2 * borderX, height = ZoneHeight + 2 * borderY;
            if (live.Length != width * height)
                live = new double[width * height];
            using (new nqBufferLock(aLive))
            {
                int* pixels = (int*)aLive.MemoryPtr;
                for (int y = 0; y < height; y++)
                {
                    int row = (int)aLive.ApplyOffset(aLive.TopLine, aY - borderY + y);
                    for (int x = 0; x < width; x++)
                        live[y * width + x] = Gray(pixels, aLive.Width, aLive.Width, row, aX - borderX + x);
                }
            }
        }

        /// <summary>
        /// The shift of the live area against the template with the best correlation, searched up
        /// to the border (or aMaxShift pixels, when that is positive and less); a disabled
        /// direction is not searched. Gives the correlation of the best shift, 0 for a flat zone.
        /// </summary>
        public double Registration(bool aDisableXSynchronisation, bool aDisableYSynchronisation, int aMaxShift, out int aRelX, out int aRelY)
        {
            int rangeX = aDisableXSynchronisation ? 0 : Limit(borderX, aMaxShift);
            int rangeY = aDisableYSynchronisation ? 0 : Limit(borderY, aMaxShift);
            int width = ZoneWidth + 2 * borderX;
            double best = double.MinValue;
            aRelX = aRelY = 0;
            for (int dy = -rangeY; dy <= rangeY; dy++)
            {
                for (int dx = -rangeX; dx <= rangeX; dx++)
                {
                    double sum = 0, sumSquares = 0, product = 0;
                    for (int y = 0; y < ZoneHeight; y++)
                    {
                        int start = (borderY + dy + y) * width + borderX + dx;
                        for (int x = 0; x < ZoneWidth; x++)
                        {
                            double value = live[start + x];
                            sum += value;
                            sumSquares += value * value;
                            product += value * template[y * ZoneWidth + x];
                        }
                    }
                    double variance = sumSquares - sum * sum / template.Length;
                    // The template's values have mean 0, so the live mean drops out of the product.
                    double ncc = variance > 0 && templateNorm > 0 ? product / Math.Sqrt(variance * templateNorm) : 0;
                    if (ncc > best)
                    {
                        best = ncc;
                        aRelX = dx;
                        aRelY = dy;
                    }
                }
            }
            return Math.Max(0, best);
        }

        private static int Limit(int aBorder, int aMaxShift)
        {
            return aMaxShift > 0 ? Math.Min(aBorder, aMaxShift) : aBorder;
        }

        private static unsafe double Gray(int* aPixels, int aStride, int aWidth, int aRow, int aColumn)
        {
            if (aColumn < 0 || aColumn >= aWidth)
                return 0;
            int pixel = aPixels[(long)aRow * aStride + aColumn];
            return ((pixel & 0xff) + 2 * ((pixel >> 8) & 0xff) + ((pixel >> 16) & 0xff)) / 4.0;
        }
    }
}

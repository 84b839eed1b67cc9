using System;

using Native;

namespace TubeBase
{
    /// <summary>
    /// Morphology on compact byte channels (one byte a pixel or grid cell) over their used area:
    /// each value becomes the least (erode), the greatest (dilate) or the mean (average) of its
    /// 3 x 3 neighbourhood, the border repeated outward. The target takes the source's used area.
    /// </summary>
    public static class nqMorph
    {
        private enum Operation { Erode, Dilate, Average }

        /// <summary>
        /// The red, green and blue channels.
        /// </summary>
        public static void ErodeRawRGBChannels(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aTarget)
        {
            Apply(aSource, aTarget, Operation.Erode, false);
        }

        public static void DilateRawRGBChannels(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aTarget)
        {
            Apply(aSource, aTarget, Operation.Dilate, false);
        }

        /// <summary>
        /// Every channel, gray too when both have one.
        /// </summary>
        public static void AverageRawChannel(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aTarget)
        {
            Apply(aSource, aTarget, Operation.Average, true);
        }

        private static void Apply(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aTarget, Operation aOperation, bool aWithGray)
        {
            Filter(aSource.R, aTarget.R, aOperation);
            Filter(aSource.G, aTarget.G, aOperation);
            Filter(aSource.B, aTarget.B, aOperation);
            if (aWithGray && aSource is ExclusiveNativeBufferGrRGBTuple source && aTarget is ExclusiveNativeBufferGrRGBTuple target)
                Filter(source.Gray, target.Gray, aOperation);
        }

        private static unsafe void Filter(ExclusiveNativeBuffer aSource, ExclusiveNativeBuffer aTarget, Operation aOperation)
        {
            int rows = aSource.RowsInUse, columns = aSource.ColumnsInUse;
            using (new nqBufferLock(aSource, aTarget))
            {
                for (int y = 0; y < rows; y++)
                {
                    byte* target = nqBufferLock.Row(aTarget, y);
                    for (int x = 0; x < columns; x++)
                    {
                        int least = 255, greatest = 0, sum = 0;
                        for (int k = -1; k <= 1; k++)
                        {
                            byte* row = nqBufferLock.Row(aSource, Math.Max(0, Math.Min(rows - 1, y + k)));
                            for (int l = -1; l <= 1; l++)
                            {
                                int value = row[Math.Max(0, Math.Min(columns - 1, x + l))];
                                least = Math.Min(least, value);
                                greatest = Math.Max(greatest, value);
                                sum += value;
                            }
                        }
                        target[x] = (byte)(aOperation == Operation.Erode ? least : aOperation == Operation.Dilate ? greatest : (sum + 4) / 9);
                    }
                }
            }
            aTarget.RowsInUse = rows;
            aTarget.ColumnsInUse = columns;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Native;

namespace TubeBase
{
    /// <summary>
    /// The traversing camera's image stabilisation and its sync with the stripe image. Sync LEDs:
    /// four LEDs in the master stripe, LedDistance pixels apart from the first (bit 0, nearest the
    /// image's middle) towards the nearer edge; a lit LED is at least as bright (mean of the
    /// channels) as the threshold; the code they show (0: none lit) tells where in the stripe the
    /// traversing camera took its image. Stabilisation: the mean gray of each row of the
    /// registration band (the partial line averages) over the search window in the middle of the
    /// image; the reference keeps the pattern of the window's middle rows, the live image is
    /// searched for it by normalised cross correlation.
    /// </summary>
    public class nqTraversingCameraCode
    {
        public const int NumberOfSyncLeds = 4;
        public const int LedDistance = 15;

        public static readonly nqTraversingCameraCode Instance = new nqTraversingCameraCode();

        /// <summary>
        /// Copies aHeight lines of aWidth pixels of a stripe into the image (the LED calibration's).
        /// </summary>
        public unsafe void TakeTraversingCameraSyncLedsImage(ExclusiveNativeBuffer aImage, IntPtr aStripe, int aHeight, int aWidth)
        {
            int rows = Math.Min(aHeight, aImage.Height), columns = Math.Min(aWidth, aImage.Width);
            using (new nqBufferLock(aImage))
            {
                for (int y = 0; y < rows; y++)
                    Buffer.MemoryCopy((int*)aStripe + (long)y * aWidth, (int*)aImage.MemoryPtr + (long)y * aImage.Width, columns * 4L, columns * 4L);
            }
            aImage.ColumnsInUse = columns;
            aImage.RowsInUse = rows;
        }

        /// <summary>
        /// The code of the sync LEDs in a stripe; aLedX, aLedY place the first LED as the camera
        /// sees it, the stripe is stored mirrored as the flags say.
        /// </summary>
        public unsafe int ReadTraversingCameraSyncLedsState(int aStripeWidth, bool aMirrorLeftRight, bool aMirrorUpDown, IntPtr aStripe, int aLedX, int aLedY,
            int aBrightnessThreshold, int aStripeHeight)
        {
            int direction = aLedX < aStripeWidth / 2 ? -1 : 1;
            int y = aMirrorUpDown ? aStripeHeight - 1 - aLedY : aLedY;
            int code = 0;
            for (int led = 0; led < NumberOfSyncLeds; led++)
            {
                int x = aLedX + led * LedDistance * direction;
                if (aMirrorLeftRight)
                    x = aStripeWidth - 1 - x;
                if (x < 0 || x >= aStripeWidth || y < 0 || y >= aStripeHeight)
                    continue;
                int pixel = ((int*)aStripe)[(long)y * aStripeWidth + x];
                if (((pixel & 0xff) + ((pixel >> 8) & 0xff) + ((pixel >> 16) & 0xff)) >= 3 * aBrightnessThreshold)
                    code |= 1 << led;
            }
            return code;
        }

        /// <summary>
        /// Whether the next trigger position found by the LED code lies within the repeat of
        /// aHeight lines from aProcessedAbsLine (a stripe's lines before it count, positions are
        /// known to a stripe); older positions are dropped, the one found is taken out and its
        /// ring top line given (-1 when none).
        /// </summary>
        public bool IsLedCodeWithinLines(ConcurrentQueue<AbsLine_TopLine> aPositions, long aProcessedAbsLine, int aHeight, int aStripeHeight, out int aTopLine)
        {
            aTopLine = -1;
            while (aPositions.TryPeek(out AbsLine_TopLine position))
            {
                if (position.AbsLine < aProcessedAbsLine - aStripeHeight)
                {
                    aPositions.TryDequeue(out position);
                    continue;
                }
                if (position.AbsLine >= aProcessedAbsLine + aHeight)
                    return false;
                aPositions.TryDequeue(out position);
                aTopLine = position.TopLine;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Where the traversing camera's last image lies within the label repeat, counted from the
        /// registered repeat's top (int.MaxValue: no position known); positions more than a repeat
        /// old are dropped.
        /// </summary>
        public int LocateTraversingCameraSequence_lines(int aLabelRepeatHeight_lines, ConcurrentQueue<AbsLine_TopLine> aPositions, long aProcessedLines, int aRegY,
            out long aTriggerAbsolutePosition_lines)
        {
            aTriggerAbsolutePosition_lines = 0;
            AbsLine_TopLine[] positions = aPositions.ToArray();
            if (positions.Length == 0 || aLabelRepeatHeight_lines <= 0)
                return int.MaxValue;
            while (aPositions.Count > 1 && aPositions.TryPeek(out AbsLine_TopLine oldest) && oldest.AbsLine < aProcessedLines - aLabelRepeatHeight_lines)
                aPositions.TryDequeue(out oldest);
            aTriggerAbsolutePosition_lines = positions[positions.Length - 1].AbsLine;
            long offset = aTriggerAbsolutePosition_lines - (aProcessedLines + aRegY);
            return (int)(((offset % aLabelRepeatHeight_lines) + aLabelRepeatHeight_lines) % aLabelRepeatHeight_lines);
        }

        /// <summary>
        /// Makes the partial line averages of a camera image (without waiting for its lock: false
        /// when it is taken): the reference's (the pattern first) when aTakeReferenceImage, the
        /// live image's (the whole search window) when aImageStabilizationEnabled. Arrays too short
        /// are made anew. aRegistrationStart: where in the live window the pattern lies unmoved.
        /// </summary>
        public bool ComputeTraversingCameraImages(ReaderWriterLockSlim aLock, ExclusiveNativeBuffer aImage, int aWidth, int aSearchWindowHeight,
            int aReferencePatternHeight, ref int aReferenceLength, int aFirstColumn, int aNumberOfColumns, ref IntPtr aLiveAverages,
            bool aImageStabilizationEnabled, bool aTakeReferenceImage, ref IntPtr aReferenceAverages, ref int aLiveLength, out int aRegistrationStart)
        {
            int window = Math.Min(aSearchWindowHeight, aImage.Height);
            aRegistrationStart = Math.Max(0, (window - aReferencePatternHeight) / 2);
            if (!aLock.TryEnterReadLock(0))
                return false;
            int[] averages;
            try
            {
                averages = LineAverages(aImage, aWidth, (aImage.Height - window) / 2, window, aFirstColumn, aNumberOfColumns);
            }
            finally
            {
                aLock.ExitReadLock();
            }
            if (aTakeReferenceImage)
                Store(averages.Skip(aRegistrationStart).ToArray(), ref aReferenceAverages, ref aReferenceLength, Math.Max(window, aSearchWindowHeight));
            if (aImageStabilizationEnabled)
                Store(averages, ref aLiveAverages, ref aLiveLength, Math.Max(window, aSearchWindowHeight));
            return true;
        }

        /// <summary>
        /// The shift (lines) of the reference's pattern in the live window with the best
        /// correlation, 0 when unmoved; gives that correlation (0 for a flat pattern).
        /// </summary>
        public double ComputeTraversingCameraRegistration(IntPtr aReferenceAverages, IntPtr aLiveAverages, int aReferencePatternHeight, int aSearchWindowHeight,
            out int aRegistrationY)
        {
            aRegistrationY = 0;
            if (aReferenceAverages == IntPtr.Zero || aLiveAverages == IntPtr.Zero || aReferencePatternHeight < 2)
                return 0;
            var pattern = new int[aReferencePatternHeight];
            var live = new int[aSearchWindowHeight];
            Marshal.Copy(aReferenceAverages, pattern, 0, pattern.Length);
            Marshal.Copy(aLiveAverages, live, 0, live.Length);
            int shifts = aSearchWindowHeight - aReferencePatternHeight;
            double best = 0;
            for (int k = 0; k <= shifts; k++)
            {
                double ncc = Correlation(pattern, live, k);
                if (ncc > best)
                {
                    best = ncc;
                    aRegistrationY = k - shifts / 2;
                }
            }
            return best;
        }

        internal static double Correlation(int[] aPattern, int[] aValues, int aStart)
        {
            double meanPattern = aPattern.Average(), meanValues = 0;
            for (int i = 0; i < aPattern.Length; i++)
                meanValues += aValues[aStart + i];
            meanValues /= aPattern.Length;
            double product = 0, patternSquares = 0, valueSquares = 0;
            for (int i = 0; i < aPattern.Length; i++)
            {
                double p = aPattern[i] - meanPattern, v = aValues[aStart + i] - meanValues;
                product += p * v;
                patternSquares += p * p;
                valueSquares += v * v;
            }
            return patternSquares > 0 && valueSquares > 0 ? product / Math.Sqrt(patternSquares * valueSquares) : 0;
        }

        private static unsafe int[] LineAverages(ExclusiveNativeBuffer aImage, int aWidth, int aTop, int aRows, int aFirstColumn, int aNumberOfColumns)
        {
            int first = Math.Max(0, aFirstColumn), end = Math.Min(Math.Min(aWidth, aImage.Width), aFirstColumn + aNumberOfColumns);
            var averages = new int[aRows];
            using (new nqBufferLock(aImage))
            {
                for (int y = 0; y < aRows; y++)
                {
                    int* row = (int*)aImage.MemoryPtr + (long)(aTop + y) * aImage.Width;
                    long sum = 0;
                    for (int x = first; x < end; x++)
                        sum += (row[x] & 0xff) + ((row[x] >> 8) & 0xff) + ((row[x] >> 16) & 0xff);
                    averages[y] = end > first ? (int)(sum / (3 * (end - first))) : 0;
                }
            }
            return averages;
        }

        private static void Store(int[] aValues, ref IntPtr aArray, ref int aLength, int aNeeded)
        {
            if (aLength < aNeeded || aArray == IntPtr.Zero)
            {
                if (aArray != IntPtr.Zero)
                    Marshal.FreeHGlobal(aArray);
                aArray = Marshal.AllocHGlobal(aNeeded * 4);
                aLength = aNeeded;
            }
            Marshal.Copy(new int[aNeeded], 0, aArray, aNeeded);
            Marshal.Copy(aValues, 0, aArray, Math.Min(aValues.Length, aNeeded));
        }
    }

    /// <summary>
    /// The buffers of the edge measure of traversing camera images of one size: the log table
    /// of gray values, the gray image, its half-size log image (morph buffers), the differences
    /// of its rows, the column and row sums, and the weights of columns (1 within the search area,
    /// the margins left out) and rows (1 between the fractions of the area's height given, where
    /// the registration pattern lies, else 0).
    /// </summary>
    public class nqEdgeMathTemplate
    {
        public static readonly nqEdgeMathTemplate Instance = new nqEdgeMathTemplate();

        public int[] Lookup = new int[0];
        public int[] ChannelBuffers = new int[0];
        public int[] MorphBuffers = new int[0];
        public int[] TempBuffer = new int[0];
        public long[] Xsums = new long[0];
        public long[] Ysums = new long[0];
        public double[] Weight_x = new double[0];
        public double[] Weight_y = new double[0];

        public void SetParams(int aWidth, int aHeight, int aLookupSize, int aLeftMargin, int aTopMargin, int aRightMargin, int aBottomMargin,
            double aFirstRowFraction, double aLastRowFraction)
        {
            if (Lookup.Length != aLookupSize)
                Lookup = Enumerable.Range(0, aLookupSize).Select(g => (int)Math.Round(1000 * Math.Log(1 + g))).ToArray();
            int halfWidth = aWidth / 2, halfHeight = aHeight / 2;
            if (ChannelBuffers.Length != aWidth * aHeight)
                ChannelBuffers = new int[aWidth * aHeight];
            if (MorphBuffers.Length != halfWidth * halfHeight)
            {
                MorphBuffers = new int[halfWidth * halfHeight];
                TempBuffer = new int[halfWidth * halfHeight];
                Xsums = new long[halfWidth];
                Ysums = new long[halfHeight];
            }
            Weight_x = Enumerable.Range(0, halfWidth).Select(x => 2 * x >= aLeftMargin && 2 * x < aWidth - aRightMargin ? 1.0 : 0.0).ToArray();
            int top = aTopMargin / 2, rows = Math.Max(1, halfHeight - top - aBottomMargin / 2);
            Weight_y = Enumerable.Range(0, halfHeight).Select(y => y >= top + aFirstRowFraction * rows && y < top + aLastRowFraction * rows ? 1.0 : 0.0).ToArray();
        }
    }

    /// <summary>
    /// Where in a traversing camera image the registration band finds most to register on: the
    /// image is taken to half size, to the log of its gray values (lighting then counts for
    /// little), and the steps from row to row (horizontal edges, which the Y registration needs)
    /// are summed per column; the band of the stabilisation's number of columns with the most of
    /// them within the search area is the result.
    /// </summary>
    public static class nqEdgeMath
    {
        /// <summary>
        /// aFirstColumn: the band's first column (full size); aSpread: how far the band's edges
        /// stand out against the mean band (0 none, 1 only there); aJitter: how many pixels the
        /// band found in the upper and the lower half of the weighted rows lie apart.
        /// </summary>
        public static unsafe void MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(ExclusiveNativeBuffer aImage, int[] aMorphBuffers, int[] aChannelBuffers,
            int[] aTempBuffer, int aLookupSize, int aLeftMargin, int aRightMargin, int aTopMargin, int aBottomMargin, out double aSpread, long[] aYsums,
            long[] aXsums, int[] aLookup, double[] aWeightX, double[] aWeightY, out int aFirstColumn, out int aJitter)
        {
            int width = aImage.Width, height = aImage.Height, halfWidth = width / 2, halfHeight = height / 2;
            using (new nqBufferLock(aImage))
            {
                int* pixels = (int*)aImage.MemoryPtr;
                for (int i = 0; i < width * height; i++)
                    aChannelBuffers[i] = ((pixels[i] & 0xff) + ((pixels[i] >> 8) & 0xff) + ((pixels[i] >> 16) & 0xff)) / 3;
            }
            for (int y = 0; y < halfHeight; y++)
                for (int x = 0; x < halfWidth; x++)
                {
                    int i = 2 * y * width + 2 * x;
                    int gray = (aChannelBuffers[i] + aChannelBuffers[i + 1] + aChannelBuffers[i + width] + aChannelBuffers[i + width + 1]) / 4;
                    aMorphBuffers[y * halfWidth + x] = aLookup[Math.Min(aLookupSize - 1, gray)];
                }
            Array.Clear(aXsums, 0, halfWidth);
            Array.Clear(aYsums, 0, halfHeight);
            var upper = new long[halfWidth];
            double weightedRows = aWeightY.Sum(), seen = 0;
            for (int y = 0; y < halfHeight - 1; y++)
            {
                if (aWeightY[y] > 0)
                    seen += aWeightY[y];
                for (int x = 0; x < halfWidth; x++)
                {
                    int step = Math.Abs(aMorphBuffers[(y + 1) * halfWidth + x] - aMorphBuffers[y * halfWidth + x]);
                    aTempBuffer[y * halfWidth + x] = step;
                    long weighted = (long)(step * aWeightY[y] * aWeightX[x]);
                    aXsums[x] += weighted;
                    aYsums[y] += weighted;
                    if (seen <= weightedRows / 2)
                        upper[x] += weighted;
                }
            }
            int band = Math.Max(1, Math.Min(halfWidth, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns / 2));
            int best = BestBand(aXsums, band, out double bestSum, out double meanSum);
            int bestUpper = BestBand(upper, band, out _, out _);
            var lower = aXsums.Zip(upper, (all, part) => all - part).ToArray();
            aJitter = 2 * Math.Abs(bestUpper - BestBand(lower, band, out _, out _));
            aSpread = bestSum > 0 ? (bestSum - meanSum) / bestSum : 0;
            aFirstColumn = 2 * best;
        }

        /// <summary>
        /// The start of the aBand long run of sums with the greatest total (the first on a tie).
        /// </summary>
        private static int BestBand(long[] aSums, int aBand, out double aBest, out double aMean)
        {
            long sum = aSums.Take(aBand).Sum(), total = 0;
            int best = 0, bands = 0;
            aBest = sum;
            for (int start = 0; start + aBand <= aSums.Length; start++, bands++)
            {
                if (start > 0)
                    sum += aSums[start + aBand - 1] - aSums[start - 1];
                total += sum;
                if (sum > aBest)
                {
                    aBest = sum;
                    best = start;
                }
            }
            aMean = bands > 0 ? total / (double)bands : 0;
            return best;
        }
    }

    /// <summary>
    /// The traversing camera's area averaging: the search area (the image less its margins) is
    /// cut into grid elements; the element whose pixels vary most (the most structure to register
    /// on) is the best matching area, and with DoOptimizeXPosition the one nearest the image's
    /// middle whose variation is at most AllowedQualityLossPercentage less. The best area's row
    /// profile is kept, later images are compared with it.
    /// </summary>
    public class AreaDetectAveraging
    {
        public class Area
        {
            public int Left, Top, Width, Height;
            public double Variation;

            public int MidX()
            {
                return Left + Width / 2;
            }
        }

        public class AveragingResult
        {
            public Area BestMatchingArea;
        }

        private int left, top, right, bottom, width, height;
        private System.Drawing.Size element;
        private bool logResult;
        private int[] referenceProfile;

        public bool DoOptimizeXPosition { get; set; }
        public double AllowedQualityLossPercentage { get; set; }
        public AveragingResult Result { get; private set; } = new AveragingResult();

        /// <summary>
        /// Margins left, top, right and bottom of images aImageWidth x aImageHeight; with aLogResult
        /// each best area found is logged.
        /// </summary>
        public void Initialize(int aLeftMargin, int aTopMargin, int aRightMargin, int aBottomMargin, System.Drawing.Size aGridElementSize, int aImageWidth,
            int aImageHeight, bool aLogResult)
        {
            left = aLeftMargin;
            top = aTopMargin;
            right = aRightMargin;
            bottom = aBottomMargin;
            element = aGridElementSize;
            width = aImageWidth;
            height = aImageHeight;
            logResult = aLogResult;
        }

        /// <summary>
        /// Finds the best area of a reference image (32-bit pixels, aStride bytes a row); the
        /// second image is not used (IntPtr.Zero).
        /// </summary>
        public unsafe void Run(IntPtr aImage, IntPtr aSecondImage, int aStride, int aWidth, int aHeight)
        {
            var areas = new System.Collections.Generic.List<Area>();
            for (int y = top; y + element.Height <= Math.Min(aHeight, height) - bottom; y += element.Height)
                for (int x = left; x + element.Width <= Math.Min(aWidth, width) - right; x += element.Width)
                    areas.Add(new Area { Left = x, Top = y, Width = element.Width, Height = element.Height, Variation = Variation(aImage, aStride, x, y) });
            if (areas.Count == 0)
            {
                Result = new AveragingResult { BestMatchingArea = new Area { Left = (aWidth - element.Width) / 2, Top = 0, Width = element.Width, Height = aHeight } };
                return;
            }
            Area best = areas.OrderByDescending(a => a.Variation).First();
            if (DoOptimizeXPosition)
            {
                double least = best.Variation * (1 - AllowedQualityLossPercentage / 100);
                best = areas.Where(a => a.Variation >= least).OrderBy(a => Math.Abs(a.MidX() - aWidth / 2)).ThenByDescending(a => a.Variation).First();
            }
            Result = new AveragingResult { BestMatchingArea = best };
            referenceProfile = RowProfile(aImage, aStride, best, aHeight);
            if (logResult)
                TubeLog.nqLog.LogTraceInfo("AreaDetectAveraging: best area at x={0}, y={1}, variation {2:0.0}", best.Left, best.Top, best.Variation);
        }

        /// <summary>
        /// How alike a live image's rows are to the reference's in the best area's columns (the
        /// normalised cross correlation of the middle aReferencePatternHeight rows); NaN before a
        /// reference was taken.
        /// </summary>
        public double CheckSimilarity(IntPtr aImage, int aStride, int aWidth, int aHeight, int aReferencePatternHeight)
        {
            if (referenceProfile == null || Result.BestMatchingArea == null)
                return double.NaN;
            int[] live = RowProfile(aImage, aStride, Result.BestMatchingArea, aHeight);
            int rows = Math.Min(aReferencePatternHeight, Math.Min(live.Length, referenceProfile.Length));
            int start = (Math.Min(live.Length, referenceProfile.Length) - rows) / 2;
            return nqTraversingCameraCode.Correlation(referenceProfile.Skip(start).Take(rows).ToArray(), live.Skip(start).Take(rows).ToArray(), 0);
        }

        private unsafe double Variation(IntPtr aImage, int aStride, int aLeft, int aTop)
        {
            double sum = 0, squares = 0;
            for (int y = aTop; y < aTop + element.Height; y++)
            {
                int* row = (int*)((byte*)aImage + (long)y * aStride);
                for (int x = aLeft; x < aLeft + element.Width; x++)
                {
                    int gray = ((row[x] & 0xff) + ((row[x] >> 8) & 0xff) + ((row[x] >> 16) & 0xff)) / 3;
                    sum += gray;
                    squares += gray * gray;
                }
            }
            int n = element.Width * element.Height;
            return Math.Sqrt(Math.Max(0, squares / n - (sum / n) * (sum / n)));
        }

        private static unsafe int[] RowProfile(IntPtr aImage, int aStride, Area aArea, int aHeight)
        {
            var profile = new int[aHeight];
            for (int y = 0; y < aHeight; y++)
            {
                int* row = (int*)((byte*)aImage + (long)y * aStride);
                long sum = 0;
                for (int x = aArea.Left; x < aArea.Left + aArea.Width; x++)
                    sum += ((row[x] & 0xff) + ((row[x] >> 8) & 0xff) + ((row[x] >> 16) & 0xff)) / 3;
                profile[y] = (int)(sum / aArea.Width);
            }
            return profile;
        }
    }
}

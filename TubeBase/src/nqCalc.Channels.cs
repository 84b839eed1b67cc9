using System;

using Native;

namespace TubeBase
{
    /// <summary>
    /// The coarse inspection on compact byte channels (one byte a grid cell, Gray, R, G and B in
    /// their own buffers), the histogram registration of a repeat in the ring, and the workflow
    /// signal position. Pixels of the reference and the ring are 32-bit BGR.
    /// </summary>
    public static partial class nqCalc
    {
        /// <summary>
        /// The sum of a pixel's three channels, each masked with aMask first.
        /// </summary>
        private static int Intensity(int aPixel, int aMask)
        {
            return (aPixel & aMask) + ((aPixel >> 8) & aMask) + ((aPixel >> 16) & aMask);
        }

        /// <summary>
        /// The histograms of a new reference: the column sums over the repeat (rows aExtraLines up
        /// to aExtraLines + height, the lines before the repeat left out) across the histogram
        /// band, and the row sums of the repeat within the band.
        /// </summary>
        public static unsafe void CalculateHistogramOnReference(ExclusiveNativeBuffer aBuffer, int Globals_HistogramX, int Globals_HistogramW, int Globals_CameraRepeatHeight,
            int HistogramColorMask, int[] Globals_HistogramRefXData, int[] Globals_HistogramRefYData, int aExtraLines)
        {
            using (new nqBufferLock(aBuffer))
            {
                int* pixels = (int*)aBuffer.MemoryPtr;
                Array.Clear(Globals_HistogramRefXData, 0, Globals_HistogramW);
                for (int y = 0; y < Globals_CameraRepeatHeight; y++)
                {
                    int* row = pixels + (long)(y + aExtraLines) * aBuffer.Width + Globals_HistogramX;
                    int sum = 0;
                    for (int x = 0; x < Globals_HistogramW; x++)
                    {
                        int value = Intensity(row[x], HistogramColorMask);
                        Globals_HistogramRefXData[x] += value;
                        sum += value;
                    }
                    Globals_HistogramRefYData[y] = sum;
                }
            }
        }

        /// <summary>
        /// Registers a repeat of the ring (the snapshot, its repeat from row aExtraLines on) on the
        /// reference's histograms. X: the band's column sums, searched aWebMovementMax pixels to
        /// either side; only when aMaySyncX, else the current registration's X stays. Y: the row
        /// sums of the band (moved by that X), searched half a repeat up and down the ring.
        /// Each best match has the least sum of absolute differences; the difference curves go to
        /// aDif2XData and aDif2YData. Below aSpeedThreshold (m/min) the web hardly moves, and the Y
        /// found may be wrong.
        /// </summary>
        public static unsafe sRegistration CalculateHistogramForSnapshootLong4(bool aMaySyncX, ExclusiveNativeSnapshootBuffer aSnapshot, int aHistogramX, int aHistogramW,
            int aCameraRepeatHeight, int aHistogramColorMask, int aWebMovementMax, double aSpeedThreshold, int[] aActXData, int[] aRefXData, int[] aActYData, int[] aRefYData,
            int[] aDif2XData, int[] aDif2YData, int aExtraLines)
        {
            var registration = new sRegistration { RegX = GD.Production.RegistrationXY.RegX };
            using (new nqBufferLock(aSnapshot))
            {
                int* pixels = (int*)aSnapshot.MemoryPtr;
                int width = aSnapshot.Width;
                Func<int, long> rowOf = line => aSnapshot.ApplyOffset(aSnapshot.TopLine, line) * width;
                if (aMaySyncX)
                {
                    int columns = aHistogramW + 2 * aWebMovementMax;
                    Array.Clear(aActXData, 0, columns);
                    for (int y = 0; y < aCameraRepeatHeight; y++)
                    {
                        int* row = pixels + rowOf(y + aExtraLines);
                        for (int i = 0; i < columns; i++)
                        {
                            int x = aHistogramX - aWebMovementMax + i;
                            if (x >= 0 && x < width)
                                aActXData[i] += Intensity(row[x], aHistogramColorMask);
                        }
                    }
                    registration.RegX = BestShift(aRefXData, aActXData, aHistogramW, 2 * aWebMovementMax + 1, aDif2XData) - aWebMovementMax;
                }
                int half = aCameraRepeatHeight / 2;
                for (int k = 0; k < 2 * aCameraRepeatHeight; k++)
                {
                    int* row = pixels + rowOf(aExtraLines - half + k);
                    int sum = 0;
                    for (int i = 0; i < aHistogramW; i++)
                    {
                        int x = aHistogramX + registration.RegX + i;
                        if (x >= 0 && x < width)
                            sum += Intensity(row[x], aHistogramColorMask);
                    }
                    aActYData[k] = sum;
                }
                registration.RegY = BestShift(aRefYData, aActYData, aCameraRepeatHeight, aCameraRepeatHeight, aDif2YData) - half;
            }
            registration.MayBeWrong = GD.Statistic.AverageMachineSpeed_m_per_sec * 60 < aSpeedThreshold;
            return registration;
        }

        /// <summary>
        /// The shift (0 up to aShifts - 1) at which aActual matches the aLength values of aReference
        /// best: the least sum of absolute differences, the first one on a tie.
        /// </summary>
        private static int BestShift(int[] aReference, int[] aActual, int aLength, int aShifts, int[] aDifferences)
        {
            int best = 0;
            for (int s = 0; s < aShifts; s++)
            {
                long difference = 0;
                for (int i = 0; i < aLength; i++)
                    difference += Math.Abs(aReference[i] - aActual[i + s]);
                aDifferences[s] = (int)Math.Min(int.MaxValue, difference);
                if (aDifferences[s] < aDifferences[best])
                    best = s;
            }
            return best;
        }

        /// <summary>
        /// The live repeat averaged over the grid of the reference: cell (cx, cy) is the mean of
        /// the snapshot's pixels of columns cx * aGridX + aRegX on and rows cy * aGridY on (the part
        /// within the image), per channel, gray the mean of the three. The snapshot has been moved
        /// by aRegY already (the registration shifts it), so rows count from its top.
        /// </summary>
        public static unsafe void CalculateLiveAverageChannels(int aRegX, int aRegY, ExclusiveNativeSnapshootBuffer aBuffer, ExclusiveNativeBufferGrRGBTuple aLiveAverage,
            int aGridX, int aGridY)
        {
            int cellsX = Math.Min(aBuffer.ColumnsInUse / aGridX, aLiveAverage.R.Stride);
            int cellsY = Math.Min(aBuffer.RowsInUse / aGridY, aLiveAverage.R.Height);
            using (new nqBufferLock(aBuffer))
            using (new nqBufferLock(nqBufferLock.Channels(aLiveAverage)))
            {
                int* pixels = (int*)aBuffer.MemoryPtr;
                for (int cy = 0; cy < cellsY; cy++)
                {
                    byte* r = nqBufferLock.Row(aLiveAverage.R, cy), g = nqBufferLock.Row(aLiveAverage.G, cy);
                    byte* b = nqBufferLock.Row(aLiveAverage.B, cy), gray = nqBufferLock.Row(aLiveAverage.Gray, cy);
                    for (int cx = 0; cx < cellsX; cx++)
                    {
                        int sumR = 0, sumG = 0, sumB = 0, count = 0;
                        for (int y = cy * aGridY; y < (cy + 1) * aGridY; y++)
                        {
                            int* row = pixels + aBuffer.ApplyOffset(aBuffer.TopLine, y) * aBuffer.Width;
                            for (int x = Math.Max(0, cx * aGridX + aRegX); x < Math.Min(aBuffer.Width, (cx + 1) * aGridX + aRegX); x++)
                            {
                                sumB += row[x] & 0xff;
                                sumG += (row[x] >> 8) & 0xff;
                                sumR += (row[x] >> 16) & 0xff;
                                count++;
                            }
                        }
                        count = Math.Max(1, count);
                        r[cx] = (byte)(sumR / count);
                        g[cx] = (byte)(sumG / count);
                        b[cx] = (byte)(sumB / count);
                        gray[cx] = (byte)((sumR + sumG + sumB) / (3 * count));
                    }
                }
            }
            SetUsed(aLiveAverage, cellsX, cellsY);
        }

        /// <summary>
        /// The band each grid cell of the reference may take: per channel the least and the
        /// greatest cell mean (over every repeat the reference holds when aAllRepeats, a repeat
        /// height apart, else the first), widened by the colour tolerance (percent of the mean) and
        /// the light tolerance (gray values), within 0..255. Gray takes the mean tolerances.
        /// </summary>
        public static unsafe void CalculateMinMaxOnCurrentBufferChannels(ExclusiveNativeBuffer aReference, ExclusiveNativeBufferGrRGBTuple aMin, ExclusiveNativeBufferGrRGBTuple aMax,
            int aGridX, int aGridY, int aLightToleranceRed, int aLightToleranceGreen, int aLightToleranceBlue, bool aAllRepeats,
            int aColorToleranceRed, int aColorToleranceGreen, int aColorToleranceBlue)
        {
            int repeatHeight = aReference.RowsInUse;
            int repeats = aAllRepeats ? Math.Max(1, GD.SystemSettings.RepeatsInReferenceImage) : 1;
            int cellsX = Math.Min(aReference.ColumnsInUse / aGridX, aMin.R.Stride);
            int cellsY = Math.Min(repeatHeight / aGridY, aMin.R.Height);
            int[] light = { aLightToleranceRed, aLightToleranceGreen, aLightToleranceBlue, (aLightToleranceRed + aLightToleranceGreen + aLightToleranceBlue) / 3 };
            int[] color = { aColorToleranceRed, aColorToleranceGreen, aColorToleranceBlue, (aColorToleranceRed + aColorToleranceGreen + aColorToleranceBlue) / 3 };
            ExclusiveNativeBuffer[] mins = { aMin.R, aMin.G, aMin.B, aMin.Gray }, maxs = { aMax.R, aMax.G, aMax.B, aMax.Gray };
            using (new nqBufferLock(aReference))
            using (new nqBufferLock(nqBufferLock.Channels(aMin, aMax)))
            {
                int* pixels = (int*)aReference.MemoryPtr;
                int cell = aGridX * aGridY;
                var low = new int[4];
                var high = new int[4];
                for (int cy = 0; cy < cellsY; cy++)
                {
                    for (int cx = 0; cx < cellsX; cx++)
                    {
                        for (int c = 0; c < 4; c++) { low[c] = 255; high[c] = 0; }
                        for (int k = 0; k < repeats; k++)
                        {
                            int sumR = 0, sumG = 0, sumB = 0;
                            for (int y = 0; y < aGridY; y++)
                            {
                                int* row = pixels + (long)(k * repeatHeight + cy * aGridY + y) * aReference.Width + cx * aGridX;
                                for (int x = 0; x < aGridX; x++)
                                {
                                    sumB += row[x] & 0xff;
                                    sumG += (row[x] >> 8) & 0xff;
                                    sumR += (row[x] >> 16) & 0xff;
                                }
                            }
                            int[] mean = { sumR / cell, sumG / cell, sumB / cell, (sumR + sumG + sumB) / (3 * cell) };
                            for (int c = 0; c < 4; c++)
                            {
                                low[c] = Math.Min(low[c], mean[c]);
                                high[c] = Math.Max(high[c], mean[c]);
                            }
                        }
                        for (int c = 0; c < 4; c++)
                        {
                            nqBufferLock.Row(mins[c], cy)[cx] = (byte)Math.Max(0, low[c] * (100 - color[c]) / 100 - light[c]);
                            nqBufferLock.Row(maxs[c], cy)[cx] = (byte)Math.Min(255, high[c] * (100 + color[c]) / 100 + light[c]);
                        }
                    }
                }
            }
            SetUsed(aMin, cellsX, cellsY);
            SetUsed(aMax, cellsX, cellsY);
        }

        /// <summary>
        /// The inspection zones of the coarse inspection, one byte a grid cell: the lane's number
        /// (1 = the first lane) in bits 0-4 and the image of the lane (0 up to aImagesPerLane - 1,
        /// from the cell's row) in bits 5-7; 0 outside every enabled lane. Lane n spans its left
        /// position up to the next lane's, in the reference view's pixels (a cell's left edge times
        /// the view's scale). aLaneAreas gets the cells of each lane under its number.
        /// </summary>
        public static unsafe void CalculateInspectionZones(ExclusiveNativeBuffer aInspectionZones, int[] aLaneAreas, int aRows, int aColumns, int aImagesPerLane,
            int aNumberOfLanes, int aGridX, float aUserControlWindowScaleWidth, LANEstruc[] aLanes)
        {
            Array.Clear(aLaneAreas, 0, aLaneAreas.Length);
            using (new nqBufferLock(aInspectionZones))
            {
                for (int row = 0; row < aRows; row++)
                {
                    byte* zones = nqBufferLock.Row(aInspectionZones, row);
                    int image = row * aImagesPerLane / aRows;
                    for (int col = 0; col < aColumns; col++)
                    {
                        zones[col] = 0;
                        int pixelX = (int)(col * aGridX * aUserControlWindowScaleWidth);
                        for (int n = 0; n < aNumberOfLanes; n++)
                        {
                            if (aLanes[n].enabled && pixelX >= aLanes[n].left_pos && pixelX < aLanes[n + 1].left_pos)
                            {
                                zones[col] = (byte)((n + 1) | (image << 5));
                                aLaneAreas[n + 1]++;
                                break;
                            }
                        }
                    }
                }
            }
            aInspectionZones.RowsInUse = aRows;
            aInspectionZones.ColumnsInUse = aColumns;
        }

        /// <summary>
        /// Turns the used area of a byte map half round (180°), as a rotated live image lies.
        /// </summary>
        public static unsafe void RotateInspectionZones(ExclusiveNativeBuffer aInspectionZones)
        {
            int rows = aInspectionZones.RowsInUse, columns = aInspectionZones.ColumnsInUse;
            using (new nqBufferLock(aInspectionZones))
            {
                for (int i = 0, j = rows * columns - 1; i < j; i++, j--)
                {
                    byte* a = nqBufferLock.Row(aInspectionZones, i / columns) + i % columns;
                    byte* b = nqBufferLock.Row(aInspectionZones, j / columns) + j % columns;
                    byte swap = *a;
                    *a = *b;
                    *b = swap;
                }
            }
        }

        /// <summary>
        /// The coarse inspection of a repeat: each cell of a zone (every aCellStep-th cell, at
        /// least aSearchRadius cells from the border) looks at the cells within aSearchRadius; a
        /// channel is defective when at least aDefectsInRadius of them lie outside their band. The
        /// defect image (one 32-bit pixel a cell, 0xff in each defective channel, 0 elsewhere) goes
        /// to aDefect, each defective cell is counted in aInspectionResults[image, lane]. The grid
        /// (aGridX, aGridY) is that of the buffers. Gives the number of defective cells.
        /// </summary>
        public static unsafe int CalculateDefectImageChannels(int[,] aInspectionResults, ExclusiveNativeBuffer aDefect, ExclusiveNativeBufferGrRGBTuple aLiveAverage,
            ExclusiveNativeBuffer aInspectionZones, ExclusiveNativeBufferRGBTuple aMin, ExclusiveNativeBufferRGBTuple aMax, int aGridX, int aGridY, int aSearchRadius,
            int aDefectsInRadius, int aCellStep)
        {
            int rows = Math.Min(Math.Min(aLiveAverage.RowsInUse, aMin.RowsInUse), Math.Min(aInspectionZones.RowsInUse, aDefect.Height));
            int columns = Math.Min(Math.Min(aLiveAverage.ColumnsInUse, aMin.ColumnsInUse), Math.Min(aInspectionZones.ColumnsInUse, aDefect.Width));
            int defects = 0;
            ExclusiveNativeBuffer[] live = { aLiveAverage.R, aLiveAverage.G, aLiveAverage.B }, min = { aMin.R, aMin.G, aMin.B }, max = { aMax.R, aMax.G, aMax.B };
            using (new nqBufferLock(aDefect, aInspectionZones))
            using (new nqBufferLock(nqBufferLock.Channels(aLiveAverage, aMin, aMax)))
            {
                var outside = new int[3];
                for (int y = 0; y < rows; y++)
                {
                    int* defect = (int*)nqBufferLock.Row(aDefect, y);
                    byte* zones = nqBufferLock.Row(aInspectionZones, y);
                    for (int x = 0; x < columns; x++)
                    {
                        defect[x] = 0;
                        bool inspected = zones[x] != 0 && x % aCellStep == 0 && y % aCellStep == 0
                            && x >= aSearchRadius && y >= aSearchRadius && x < columns - aSearchRadius && y < rows - aSearchRadius;
                        if (!inspected)
                            continue;
                        Array.Clear(outside, 0, 3);
                        for (int k = -aSearchRadius; k <= aSearchRadius; k++)
                        {
                            for (int l = -aSearchRadius; l <= aSearchRadius; l++)
                            {
                                for (int c = 0; c < 3; c++)
                                {
                                    byte value = nqBufferLock.Row(live[c], y + k)[x + l];
                                    if (value < nqBufferLock.Row(min[c], y + k)[x + l] || value > nqBufferLock.Row(max[c], y + k)[x + l])
                                        outside[c]++;
                                }
                            }
                        }
                        int pixel = (outside[2] >= aDefectsInRadius ? 0xff : 0) | (outside[1] >= aDefectsInRadius ? 0xff00 : 0) | (outside[0] >= aDefectsInRadius ? 0xff0000 : 0);
                        if (pixel == 0)
                            continue;
                        defect[x] = pixel;
                        aInspectionResults[zones[x] >> 5, zones[x] & 0x1f]++;
                        defects++;
                    }
                }
            }
            aDefect.RowsInUse = rows;
            aDefect.ColumnsInUse = columns;
            return defects;
        }

        /// <summary>
        /// Where in the ring (processed lines) a workflow signal must go: the repeats still to come
        /// up to its target repeat, in lines of the averaged repeat height, corrected by how far
        /// the processed position has moved on from the signal's projected target line.
        /// </summary>
        public static long CalculateWorkflowSignalPosition_lines(double aTargetRepeat, long aTargetPosition_lines)
        {
            double repeats = aTargetRepeat - GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
            return (long)(repeats * GD.Production.DynRepeatHeight.AverageValue + (GD.Statistic.ProcessedLines - aTargetPosition_lines));
        }

        private static void SetUsed(ExclusiveNativeBufferGrRGBTuple aTuple, int aColumns, int aRows)
        {
            foreach (var channel in nqBufferLock.Channels(aTuple))
            {
                channel.ColumnsInUse = aColumns;
                channel.RowsInUse = aRows;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using Native;
using TubeBase;
using TubeSpeedAlgorithms;

namespace TubeAlgorithms
{
    /// <summary>
    /// The fine inspection, pixel by pixel on compact byte channels (Gray, R, G, B). Every map
    /// has the rows of the snapshot of a repeat: the repeat lies from the visible extra lines on,
    /// one repeat height long; columns are those of the reference (the live image lies the
    /// registration's X to the right). Templates: per channel the least and greatest value of the
    /// repeats the reference holds (a repeat height apart), eroded and dilated over 3 x 3 and
    /// widened by the colour (percent) and light tolerances, and their mean; the lane map (lane
    /// number in bits 0-4, the lane's image in bits 5-7) and the foreground map (the zone colour
    /// where the reference is dark, shown instead of the defects on request); the zone maps
    /// (primary, secondary, matrix: the lane number where that kind is inspected; exclusion
    /// regions and the zone pixel map's mask are not). Inspection, signed both ways: a live value
    /// outside the reference's band, and the reference's mean outside the band of the live image
    /// (its own 3 x 3 erosion and dilation with the light tolerance), so added as well as missing
    /// print is found. Defect pixels without a defect neighbour are dropped, the rest of each zone
    /// kind go to that kind's blob filter; each blob counts in the inspection results of its lane
    /// and image, and is drawn into the defect image (GD.Memory.mDefectResult.R) in its zone's
    /// colour index (255 primary, 254 secondary, 253 matrix).
    /// </summary>
    public class nqFineInspection
    {
        public class TimeProfileCreateMinMax
        {
            public long TicksSum, TicksBlur, TicksSplit, TicksMinMax, TicksErode, TicksDilate;

            public void Reset()
            {
                TicksSum = TicksBlur = TicksSplit = TicksMinMax = TicksErode = TicksDilate = 0;
            }
        }

        public class TimeProfileDefectDetect
        {
            public long TicksSum, TicksComparision, TicksLaneMask, TicksMorphology, TicksBlobFilter, TicksErrorAssign;

            public void Reset()
            {
                TicksSum = TicksComparision = TicksLaneMask = TicksMorphology = TicksBlobFilter = TicksErrorAssign = 0;
            }
        }

        public static readonly byte[] ZoneColorIndex = { 255, 254, 253 };
        private const int Kinds = 3;
        private const int Channels = 4;

        /// <summary>
        /// Where the repeat lies in the maps: its first row, height and width; the map rows.
        /// </summary>
        private struct Geometry
        {
            public int Top, Height, Width;
            public int Rows { get { return Top + Height; } }
        }

        public void Signed_GenerateMinMaxImagesAndInspectionZones(bool aSobel, bool aMinMax, bool aInspectionZones, List<nqShape> aExclusionRegions,
            LANEstruc[] aLanes, bool aMinMaxUseShadowBuffer, bool aInspectionZonesUseShadowBuffer, nqTemplateGeneratorResult aResult)
        {
            Signed_GenerateMinMaxImagesAndInspectionZonesMultipleZones(aSobel, aMinMax, aInspectionZones, aExclusionRegions, null, null, aLanes,
                aMinMaxUseShadowBuffer, aInspectionZonesUseShadowBuffer, aResult);
        }

        /// <summary>
        /// Makes the templates from GD.Memory.mReferenceClone into the buffer sets chosen, and
        /// tells the result what was made. Edge (Sobel) templates are not made.
        /// </summary>
        public void Signed_GenerateMinMaxImagesAndInspectionZonesMultipleZones(bool aSobel, bool aMinMax, bool aInspectionZones, List<nqShape> aExclusionRegions,
            List<nqShape> aSecondaryInspectionZones, List<nqShape> aMatrixInspectionZones, LANEstruc[] aLanes, bool aMinMaxUseShadowBuffer,
            bool aInspectionZonesUseShadowBuffer, nqTemplateGeneratorResult aResult)
        {
            if (aSobel)
                throw new NotSupportedException("Edge (Sobel) templates are not made.");
            tsMemory memory = GD.Memory;
            ExclusiveNativeBuffer reference = memory.mReferenceClone;
            ExclusiveNativeBufferGrRGBTuple min = aMinMaxUseShadowBuffer ? memory.mMinRefGrRGBShadow : memory.mMinRefGrRGB;
            var geometry = new Geometry
            {
                Top = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat,
                Height = GD.Settings.CameraRepeatHeightCorrected_lines,
                Width = Math.Min(reference.ColumnsInUse, min.R.Stride)
            };
            int[] laneOfPixel = LaneMap(geometry, aLanes);
            if (aMinMax)
            {
                MakeMinMax(reference, geometry, min, aMinMaxUseShadowBuffer ? memory.mMaxRefGrRGBShadow : memory.mMaxRefGrRGB,
                    aMinMaxUseShadowBuffer ? memory.mAvgRefGrRGBShadow : memory.mAvgRefGrRGB);
                WriteMap(aMinMaxUseShadowBuffer ? memory.mLaneInfoByteShadow : memory.mLaneInfoByte, geometry, i => (byte)laneOfPixel[i]);
                ExclusiveNativeBuffer average = (aMinMaxUseShadowBuffer ? memory.mAvgRefGrRGBShadow : memory.mAvgRefGrRGB).Gray;
                byte[] gray = ReadMap(average, geometry);
                WriteMap(aMinMaxUseShadowBuffer ? memory.mFeatureMapByteShadow : memory.mFeatureMapByte, geometry,
                    i => laneOfPixel[i] != 0 && gray[i] < 128 ? ZoneColorIndex[0] : (byte)0);
                aResult.NewMinMaxReady = true;
                aResult.NewMinMaxUseShadowBuffer = aMinMaxUseShadowBuffer;
            }
            if (aInspectionZones)
            {
                byte[] kind = ZoneKinds(geometry, laneOfPixel, aExclusionRegions, aSecondaryInspectionZones, aMatrixInspectionZones);
                bool shadow = aInspectionZonesUseShadowBuffer;
                ExclusiveNativeBuffer[] zones =
                {
                    shadow ? memory.mPrimaryInspectionZonesByteShadow : memory.mPrimaryInspectionZonesByte,
                    shadow ? memory.mSecondaryInspectionZonesByteShadow : memory.mSecondaryInspectionZonesByte,
                    shadow ? memory.mMatrixInspectionZonesByteShadow : memory.mMatrixInspectionZonesByte
                };
                for (int k = 0; k < Kinds; k++)
                    WriteMap(zones[k], geometry, i => kind[i] == k + 1 ? (byte)(laneOfPixel[i] & 0x1f) : (byte)0);
                WriteMap(shadow ? memory.mInspectionZonesShadow : memory.mInspectionZones, geometry, i => kind[i] != 0 ? (byte)laneOfPixel[i] : (byte)0);
                aResult.NewInspectionZonesReady = true;
                aResult.NewInspectionZonesLanes = aLanes;
                aResult.NewInspectionZonesUseShadowBuffer = shadow;
            }
        }

        /// <summary>
        /// Inspects the repeat of the snapshot against the templates; true when a blob of any zone
        /// kind remained. aInspectionResults[image, lane] counts the blobs of each lane's images.
        /// </summary>
        public bool Signed_FineInspection(ExclusiveNativeBuffer[] aInspectionZonesByte, ExclusiveNativeBuffer aLaneInfo, ExclusiveNativeBuffer aFeatureMapByte,
            ExclusiveNativeBuffer aFeatureMapDWord, ExclusiveNativeBufferGrRGBTuple aMin, ExclusiveNativeBufferGrRGBTuple aMax, ExclusiveNativeBufferGrRGBTuple aAverage,
            ExclusiveNativeSnapshootBuffer aLive, int aRegX, int aRegY, nqBlobFilter[] aBlobFilters, bool aApplyBlur3x3, bool aCombinedAnalyze,
            bool aCompareLiveToReference, bool aCompareReferenceToLive, int[,] aInspectionResults, TimeProfileCreateMinMax aTimeProfileMinMax,
            TimeProfileDefectDetect aTimeProfileDefectDetect)
        {
            var mm = aTimeProfileMinMax ?? new TimeProfileCreateMinMax();
            var dd = aTimeProfileDefectDetect ?? new TimeProfileDefectDetect();
            long start = Stopwatch.GetTimestamp(), time = start;
            Func<long> lap = () => { long now = Stopwatch.GetTimestamp(), ticks = now - time; time = now; return ticks; };

            int top = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            var geometry = new Geometry { Top = top, Height = Math.Max(0, aMin.R.RowsInUse - top), Width = aMin.R.ColumnsInUse };
            int[] light = Tolerances(GD.Settings.LightInspectionSetting.LightToleranceRed, GD.Settings.LightInspectionSetting.LightToleranceGreen,
                GD.Settings.LightInspectionSetting.LightToleranceBlue);

            byte[][] live = SplitLive(aLive, aRegX, geometry);
            mm.TicksSplit += lap();
            if (aApplyBlur3x3)
                for (int c = 1; c < Channels; c++)
                    live[c] = Filter3x3(live[c], geometry, 0, 0, 0);
            mm.TicksBlur += lap();
            var liveLow = new byte[Channels][];
            var liveHigh = new byte[Channels][];
            for (int c = 1; c < Channels && aCompareReferenceToLive; c++)
                liveLow[c] = Filter3x3(live[c], geometry, -1, 0, 0);
            mm.TicksErode += lap();
            for (int c = 1; c < Channels && aCompareReferenceToLive; c++)
                liveHigh[c] = Filter3x3(live[c], geometry, 1, 0, 0);
            mm.TicksDilate += lap();
            for (int c = 1; c < Channels && aCompareReferenceToLive; c++)
            {
                for (int i = 0; i < liveLow[c].Length; i++)
                {
                    liveLow[c][i] = (byte)Math.Max(0, liveLow[c][i] - light[c]);
                    liveHigh[c][i] = (byte)Math.Min(255, liveHigh[c][i] + light[c]);
                }
            }
            mm.TicksMinMax += lap();
            mm.TicksSum += Stopwatch.GetTimestamp() - start;

            long detectStart = Stopwatch.GetTimestamp();
            lap();
            bool[] defect = Compare(live, liveLow, liveHigh, ReadChannels(aMin, geometry), ReadChannels(aMax, geometry), ReadChannels(aAverage, geometry),
                aCompareLiveToReference, aCompareReferenceToLive, aCombinedAnalyze);
            dd.TicksComparision += lap();
            var kindMasks = new bool[Kinds][];
            for (int k = 0; k < Kinds; k++)
            {
                byte[] zone = ReadMap(aInspectionZonesByte[k], geometry);
                kindMasks[k] = new bool[defect.Length];
                for (int i = 0; i < defect.Length; i++)
                    kindMasks[k][i] = defect[i] && zone[i] != 0;
            }
            dd.TicksLaneMask += lap();
            for (int k = 0; k < Kinds; k++)
                kindMasks[k] = DropIsolated(kindMasks[k], geometry);
            dd.TicksMorphology += lap();

            byte[] lanes = ReadMap(aLaneInfo, geometry);
            var defectImage = new byte[defect.Length];
            bool found = false;
            for (int k = 0; k < Kinds; k++)
            {
                bool[] mask = kindMasks[k];
                WriteDWordMap(aFeatureMapDWord, geometry, mask);
                long filterStart = Stopwatch.GetTimestamp();
                bool kindFound = aBlobFilters[k].ProcessFilter(aFeatureMapDWord);
                dd.TicksBlobFilter += Stopwatch.GetTimestamp() - filterStart;
                lap();
                for (int blob = 1; kindFound && blob <= aBlobFilters[k].GetBlobCount(); blob++)
                {
                    aBlobFilters[k].GetBlobsBounds(blob, out int left, out int blobTop, out int right, out int bottom);
                    int lane = 0;
                    for (int y = blobTop - top; y <= bottom - top; y++)
                    {
                        for (int x = left; x <= right; x++)
                        {
                            int i = y * geometry.Width + x;
                            if (!mask[i])
                                continue;
                            defectImage[i] = ZoneColorIndex[k];
                            if (lane == 0)
                                lane = lanes[i];
                        }
                    }
                    if ((lane & 0x1f) != 0)
                        aInspectionResults[lane >> 5, lane & 0x1f]++;
                }
                found |= kindFound;
                dd.TicksErrorAssign += lap();
            }
            WriteMap(GD.Memory.mDefectResult.R, geometry, i => defectImage[i]);
            dd.TicksSum += Stopwatch.GetTimestamp() - detectStart;
            return found;
        }

        /// <summary>
        /// Tolerances of the channels Gray, R, G, B (gray takes the mean).
        /// </summary>
        private static int[] Tolerances(int aRed, int aGreen, int aBlue)
        {
            return new[] { (aRed + aGreen + aBlue) / 3, aRed, aGreen, aBlue };
        }

        /// <summary>
        /// The lane number and image (as the lane map holds them) of every repeat pixel, row by
        /// row; with a rotated live image a pixel's place in the reference view is turned half round.
        /// </summary>
        private static int[] LaneMap(Geometry aGeometry, LANEstruc[] aLanes)
        {
            bool rotated = GD.Settings.RotateLiveImage;
            float scale = GD.Settings.UserControlWindowScaleWidth;
            int lanes = Math.Min(GD.Settings.NumberOfLanes, aLanes.Length - 1);
            int imagesPerLane = Math.Max(1, GD.Settings.ImagesPerLane);
            var laneOfColumn = new int[aGeometry.Width];
            for (int x = 0; x < aGeometry.Width; x++)
            {
                int viewX = (int)((rotated ? aGeometry.Width - 1 - x : x) * scale);
                for (int n = 0; n < lanes && laneOfColumn[x] == 0; n++)
                    if (aLanes[n].enabled && viewX >= aLanes[n].left_pos && viewX < aLanes[n + 1].left_pos)
                        laneOfColumn[x] = n + 1;
            }
            var map = new int[aGeometry.Width * aGeometry.Height];
            for (int y = 0; y < aGeometry.Height; y++)
            {
                int image = (rotated ? aGeometry.Height - 1 - y : y) * imagesPerLane / aGeometry.Height;
                for (int x = 0; x < aGeometry.Width; x++)
                    map[y * aGeometry.Width + x] = laneOfColumn[x] == 0 ? 0 : laneOfColumn[x] | (image << 5);
            }
            return map;
        }

        /// <summary>
        /// The zone kind of each repeat pixel within a lane: 1 primary, 2 secondary, 3 matrix, 0
        /// not inspected (outside the lanes, in an exclusion region or masked in the pixel map).
        /// Shapes are in reference image pixels (rows with the extra lines before the repeat).
        /// </summary>
        private static byte[] ZoneKinds(Geometry aGeometry, int[] aLaneOfPixel, List<nqShape> aExclusion, List<nqShape> aSecondary, List<nqShape> aMatrix)
        {
            bool rotated = GD.Settings.RotateLiveImage;
            bool[] masked = GD.Production.ZoneProcessing?.MaskedPixels(aGeometry.Width, aGeometry.Height);
            var kinds = new byte[aLaneOfPixel.Length];
            for (int y = 0; y < aGeometry.Height; y++)
            {
                int viewY = rotated ? aGeometry.Height - 1 - y : y;
                for (int x = 0; x < aGeometry.Width; x++)
                {
                    int i = y * aGeometry.Width + x;
                    int viewX = rotated ? aGeometry.Width - 1 - x : x;
                    if (aLaneOfPixel[i] == 0 || (masked != null && masked[viewY * aGeometry.Width + viewX]) || In(aExclusion, viewX, viewY + aGeometry.Top))
                        continue;
                    kinds[i] = (byte)(In(aMatrix, viewX, viewY + aGeometry.Top) ? 3 : In(aSecondary, viewX, viewY + aGeometry.Top) ? 2 : 1);
                }
            }
            return kinds;
        }

        private static bool In(List<nqShape> aShapes, int aX, int aY)
        {
            if (aShapes == null)
                return false;
            foreach (nqShape shape in aShapes)
                if (shape.Contains(aX, aY))
                    return true;
            return false;
        }

        private static unsafe void MakeMinMax(ExclusiveNativeBuffer aReference, Geometry aGeometry, ExclusiveNativeBufferGrRGBTuple aMin,
            ExclusiveNativeBufferGrRGBTuple aMax, ExclusiveNativeBufferGrRGBTuple aAverage)
        {
            int repeats = Math.Max(1, GD.SystemSettings.RepeatsInReferenceImage);
            var inspection = GD.Settings;
            int[] light = Tolerances(inspection.LightInspectionSetting.LightToleranceRed, inspection.LightInspectionSetting.LightToleranceGreen,
                inspection.LightInspectionSetting.LightToleranceBlue);
            int[] color = Tolerances(inspection.ColorInspectionSetting.ColorToleranceRed, inspection.ColorInspectionSetting.ColorToleranceGreen,
                inspection.ColorInspectionSetting.ColorToleranceBlue);
            int size = aGeometry.Width * aGeometry.Height;
            var low = new byte[Channels][];
            var high = new byte[Channels][];
            var mean = new byte[Channels][];
            for (int c = 0; c < Channels; c++)
            {
                low[c] = new byte[size];
                high[c] = new byte[size];
                mean[c] = new byte[size];
            }
            using (new nqBufferLock(aReference))
            {
                int* pixels = (int*)aReference.MemoryPtr;
                var sum = new int[Channels];
                var value = new int[Channels];
                for (int y = 0; y < aGeometry.Height; y++)
                {
                    for (int x = 0; x < aGeometry.Width; x++)
                    {
                        int i = y * aGeometry.Width + x;
                        Array.Clear(sum, 0, Channels);
                        for (int k = 0; k < repeats; k++)
                        {
                            Split(pixels[(long)(k * aGeometry.Height + aGeometry.Top + y) * aReference.Width + x], value);
                            for (int c = 0; c < Channels; c++)
                            {
                                low[c][i] = k == 0 ? (byte)value[c] : Math.Min(low[c][i], (byte)value[c]);
                                high[c][i] = k == 0 ? (byte)value[c] : Math.Max(high[c][i], (byte)value[c]);
                                sum[c] += value[c];
                            }
                        }
                        for (int c = 0; c < Channels; c++)
                            mean[c][i] = (byte)(sum[c] / repeats);
                    }
                }
            }
            ExclusiveNativeBuffer[] mins = { aMin.Gray, aMin.R, aMin.G, aMin.B }, maxs = { aMax.Gray, aMax.R, aMax.G, aMax.B };
            ExclusiveNativeBuffer[] averages = { aAverage.Gray, aAverage.R, aAverage.G, aAverage.B };
            for (int c = 0; c < Channels; c++)
            {
                byte[] eroded = Filter3x3(low[c], aGeometry, -1, -light[c], 100 - color[c]);
                byte[] dilated = Filter3x3(high[c], aGeometry, 1, light[c], 100 + color[c]);
                byte[] average = mean[c];
                WriteMap(mins[c], aGeometry, i => eroded[i]);
                WriteMap(maxs[c], aGeometry, i => dilated[i]);
                WriteMap(averages[c], aGeometry, i => average[i]);
            }
        }

        /// <summary>
        /// Gray, R, G, B of a 32-bit BGR pixel.
        /// </summary>
        private static void Split(int aPixel, int[] aValues)
        {
            aValues[3] = aPixel & 0xff;
            aValues[2] = (aPixel >> 8) & 0xff;
            aValues[1] = (aPixel >> 16) & 0xff;
            aValues[0] = (aValues[1] + aValues[2] + aValues[3]) / 3;
        }

        /// <summary>
        /// The live repeat's channels at the reference's columns (the registration's X to the
        /// right, the border repeated outside the image), rows round the ring from the repeat's top.
        /// </summary>
        private static unsafe byte[][] SplitLive(ExclusiveNativeSnapshootBuffer aLive, int aRegX, Geometry aGeometry)
        {
            var channels = new byte[Channels][];
            for (int c = 0; c < Channels; c++)
                channels[c] = new byte[aGeometry.Width * aGeometry.Height];
            var value = new int[Channels];
            using (new nqBufferLock(aLive))
            {
                int* pixels = (int*)aLive.MemoryPtr;
                for (int y = 0; y < aGeometry.Height; y++)
                {
                    int* row = pixels + aLive.ApplyOffset(aLive.TopLine, aGeometry.Top + y) * aLive.Width;
                    for (int x = 0; x < aGeometry.Width; x++)
                    {
                        Split(row[Math.Max(0, Math.Min(aLive.Width - 1, x + aRegX))], value);
                        for (int c = 0; c < Channels; c++)
                            channels[c][y * aGeometry.Width + x] = (byte)value[c];
                    }
                }
            }
            return channels;
        }

        /// <summary>
        /// A 3 x 3 filter over the repeat (the border repeated): aOperation -1 the least value, 1 the
        /// greatest, 0 the mean; then times aPercent / 100 (none for 0) plus aOffset, within 0..255. Rows
        /// are filtered by up to nqAlgorithms.NumberOfFeeds threads.
        /// </summary>
        private static byte[] Filter3x3(byte[] aValues, Geometry aGeometry, int aOperation, int aOffset, int aPercent)
        {
            int width = aGeometry.Width, height = aGeometry.Height;
            var result = new byte[aValues.Length];
            Parallel.For(0, height, new ParallelOptions { MaxDegreeOfParallelism = nqAlgorithms.NumberOfFeeds }, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    int least = 255, greatest = 0, sum = 0;
                    for (int k = -1; k <= 1; k++)
                    {
                        int row = Math.Max(0, Math.Min(height - 1, y + k)) * width;
                        for (int l = -1; l <= 1; l++)
                        {
                            int v = aValues[row + Math.Max(0, Math.Min(width - 1, x + l))];
                            least = Math.Min(least, v);
                            greatest = Math.Max(greatest, v);
                            sum += v;
                        }
                    }
                    int value = aOperation < 0 ? least : aOperation > 0 ? greatest : (sum + 4) / 9;
                    if (aPercent != 0)
                        value = value * aPercent / 100;
                    result[y * width + x] = (byte)Math.Max(0, Math.Min(255, value + aOffset));
                }
            });
            return result;
        }

        /// <summary>
        /// The defect pixels: live outside the reference's band, and (signed the other way) the
        /// reference's mean outside the live band, per colour channel; with both comparisons on,
        /// combined analysis takes a pixel flagged by either, else only one flagged by both.
        /// </summary>
        private static bool[] Compare(byte[][] aLive, byte[][] aLiveLow, byte[][] aLiveHigh, byte[][] aMin, byte[][] aMax, byte[][] aAverage,
            bool aLiveToReference, bool aReferenceToLive, bool aCombined)
        {
            var defect = new bool[aLive[0].Length];
            for (int i = 0; i < defect.Length; i++)
            {
                bool liveOut = false, referenceOut = false;
                for (int c = 1; c < Channels; c++)
                {
                    liveOut |= aLiveToReference && (aLive[c][i] < aMin[c][i] || aLive[c][i] > aMax[c][i]);
                    referenceOut |= aReferenceToLive && (aAverage[c][i] < aLiveLow[c][i] || aAverage[c][i] > aLiveHigh[c][i]);
                }
                defect[i] = aCombined || !(aLiveToReference && aReferenceToLive) ? liveOut || referenceOut : liveOut && referenceOut;
            }
            return defect;
        }

        /// <summary>
        /// A defect pixel with no defect pixel among its 8 neighbours is noise.
        /// </summary>
        private static bool[] DropIsolated(bool[] aMask, Geometry aGeometry)
        {
            int width = aGeometry.Width, height = aGeometry.Height;
            var kept = new bool[aMask.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if (!aMask[y * width + x])
                        continue;
                    for (int k = Math.Max(0, y - 1); k <= Math.Min(height - 1, y + 1) && !kept[y * width + x]; k++)
                        for (int l = Math.Max(0, x - 1); l <= Math.Min(width - 1, x + 1); l++)
                            if ((k != y || l != x) && aMask[k * width + l])
                                kept[y * width + x] = true;
                }
            return kept;
        }

        private static byte[][] ReadChannels(ExclusiveNativeBufferGrRGBTuple aTuple, Geometry aGeometry)
        {
            return new[] { ReadMap(aTuple.Gray, aGeometry), ReadMap(aTuple.R, aGeometry), ReadMap(aTuple.G, aGeometry), ReadMap(aTuple.B, aGeometry) };
        }

        /// <summary>
        /// The repeat's part of a byte map, row by row.
        /// </summary>
        private static unsafe byte[] ReadMap(ExclusiveNativeBuffer aMap, Geometry aGeometry)
        {
            var values = new byte[aGeometry.Width * aGeometry.Height];
            using (new nqBufferLock(aMap))
                for (int y = 0; y < aGeometry.Height; y++)
                {
                    byte* row = nqBufferLock.Row(aMap, aGeometry.Top + y);
                    for (int x = 0; x < aGeometry.Width; x++)
                        values[y * aGeometry.Width + x] = row[x];
                }
            return values;
        }

        /// <summary>
        /// Writes a byte map: the repeat's pixels from aValue (by their index row by row), the
        /// rows before the repeat 0; the map's used area is the map rows and the repeat's width.
        /// </summary>
        private static unsafe void WriteMap(ExclusiveNativeBuffer aMap, Geometry aGeometry, Func<int, byte> aValue)
        {
            using (new nqBufferLock(aMap))
                for (int y = 0; y < aGeometry.Rows; y++)
                {
                    byte* row = nqBufferLock.Row(aMap, y);
                    for (int x = 0; x < aGeometry.Width; x++)
                        row[x] = y < aGeometry.Top ? (byte)0 : aValue((y - aGeometry.Top) * aGeometry.Width + x);
                }
            aMap.RowsInUse = aGeometry.Rows;
            aMap.ColumnsInUse = aGeometry.Width;
        }

        /// <summary>
        /// The blob filters' input: 0xff in the low byte of each defect pixel of the mask, every
        /// other pixel of the map 0.
        /// </summary>
        private static unsafe void WriteDWordMap(ExclusiveNativeBuffer aMap, Geometry aGeometry, bool[] aMask)
        {
            using (new nqBufferLock(aMap))
            {
                uint* pixels = (uint*)aMap.MemoryPtr;
                for (long i = 0; i < (long)aMap.Width * aMap.Height; i++)
                    pixels[i] = 0;
                for (int y = 0; y < aGeometry.Height; y++)
                    for (int x = 0; x < Math.Min(aGeometry.Width, aMap.Width); x++)
                        if (aMask[y * aGeometry.Width + x])
                            pixels[(long)(aGeometry.Top + y) * aMap.Width + x] = 0xff;
            }
        }
    }
}

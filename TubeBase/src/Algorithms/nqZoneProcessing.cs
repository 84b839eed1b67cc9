using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Native;
using TubeLog;

namespace TubeBase
{
    /// <summary>
    /// The colours of the zone editor's contour drawing: what erases, and the contour while it
    /// is drawn. Neither marks a zone in the zone pixel map.
    /// </summary>
    public static class DrawContourCommand
    {
        public static Color EraseDrawingColor { get { return Color.Transparent; } }
        public static Color ContourDrawingColorBefore { get { return Color.Lime; } }
    }

    /// <summary>
    /// The colour the zone editor's mask pen paints into the zone pixel map.
    /// </summary>
    public static class DrawPenCommand
    {
        public static Color PenColorMask { get { return Color.Red; } }
    }

    /// <summary>
    /// The inspection zones of the fine inspection beyond the lanes: the zone pixel map (pixels
    /// painted with the mask pen are not inspected; it lies in a job's folder and in the config
    /// folder as ZonePixelMapFileName), and the automatic matrix detection, which finds the lanes
    /// of labels and the top of the labels in the reference. A column (a row) of the repeat that
    /// lies on one side of the detection threshold for at least the continuous line quality is
    /// plain web between labels; the labels' columns and rows are the others.
    /// </summary>
    public class nqZoneProcessing
    {
        public const string ZonePixelMapFileName = "ZonePixelMap.png";

        public class AutoMatrixDetectionAsyncTaskArguments
        {
            public bool DoLabelTopCorrection { get; set; }
            public bool DoLaneDetection { get; set; }
        }

        /// <summary>
        /// A part not asked for stays null. The lane divider positions are in the reference view's
        /// pixels: the left edge of the first lane, the middles of the gaps, the right edge of the
        /// last lane. The label top is in lines from the repeat's start.
        /// </summary>
        public class AutoMatrixDetectionAsyncTaskResult
        {
            public bool? LabelTopCorrectionSucceeded { get; set; }
            public int LabelTopPosition { get; set; }
            public bool? LaneDetectionSucceeded { get; set; }
            public List<int> LaneDividerPositions { get; set; }
        }

        private readonly List<Color> noZoneColors;
        private readonly Color maskColor;
        private Bitmap pixelMap;
        private Task<AutoMatrixDetectionAsyncTaskResult> detection;

        public nqZoneProcessing(List<Color> aNoZoneColors, Color aPenColorMask)
        {
            noZoneColors = aNoZoneColors;
            maskColor = aPenColorMask;
        }

        /// <summary>
        /// The reference the zones are set on, and whether they are the user's (the repeat is
        /// moved or the automatic detection is off) rather than detected.
        /// </summary>
        public ImageProcessing.Image ReferenceImage { get; private set; }
        public bool ManualZones { get; private set; }

        public Bitmap ZonePixelMap
        {
            get { return pixelMap; }
            set { pixelMap = value; }
        }

        /// <summary>
        /// Secondary and matrix zones are inspected (licensed with the fine inspection).
        /// </summary>
        public bool Enabled
        {
            get { return tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor && GD.SystemSettings.ZoneProcessingConfiguration.MultipleZoneProcessingEnabled; }
        }

        public bool AutoMatrixDetectionEnabled
        {
            get { return Enabled && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled; }
        }

        public void DynamicDataToMainWindow(ImageProcessing.Image aReferenceImage, bool aManualZones)
        {
            ReferenceImage = aReferenceImage;
            ManualZones = aManualZones;
        }

        /// <summary>
        /// The pixels of a aWidth x aHeight image the mask pen painted (row by row), none without
        /// a map.
        /// </summary>
        public bool[] MaskedPixels(int aWidth, int aHeight)
        {
            Bitmap map = pixelMap;
            if (map == null)
                return null;
            var masked = new bool[aWidth * aHeight];
            int mask = maskColor.ToArgb();
            bool maskIsNoZone = noZoneColors.Any(c => c.ToArgb() == mask);
            lock (map)
            {
                int width = Math.Min(aWidth, map.Width), height = Math.Min(aHeight, map.Height);
                var data = map.LockBits(new Rectangle(0, 0, map.Width, map.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    var row = new int[map.Width];
                    for (int y = 0; y < height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, map.Width);
                        for (int x = 0; x < width; x++)
                            masked[y * aWidth + x] = row[x] == mask && !maskIsNoZone;
                    }
                }
                finally
                {
                    map.UnlockBits(data);
                }
            }
            return masked;
        }

        /// <summary>
        /// The job's zone pixel map (none when the job has none).
        /// </summary>
        public void ZonePixelMapFromFile(string aJobPath)
        {
            string file = Path.Combine(aJobPath, ZonePixelMapFileName);
            Bitmap map = null;
            if (File.Exists(file))
                using (var stored = new Bitmap(file))
                    map = new Bitmap(stored);
            pixelMap?.Dispose();
            pixelMap = map;
        }

        /// <summary>
        /// Writes the map into the folder, or removes the folder's map when there is none.
        /// </summary>
        public void SaveZonePixelMap(string aFolder)
        {
            string file = Path.Combine(aFolder, ZonePixelMapFileName);
            if (pixelMap != null)
            {
                Directory.CreateDirectory(aFolder);
                lock (pixelMap)
                    pixelMap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            else if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// The map no longer fits the reference (e.g. another repeat length): it is dropped, and
        /// with aDeleteFile its file in the config folder too.
        /// </summary>
        public void DiscardZonePixelMap(bool aDeleteFile)
        {
            pixelMap?.Dispose();
            pixelMap = null;
            if (aDeleteFile)
                GD.SaveZonePixelMap();
        }

        /// <summary>
        /// Clears what was painted, the map keeps its size.
        /// </summary>
        public void ClearPixelMapTemporary()
        {
            if (pixelMap == null)
                return;
            lock (pixelMap)
                using (Graphics graphics = Graphics.FromImage(pixelMap))
                    graphics.Clear(Color.Transparent);
        }

        public void StartAutoMatrixDetectionAsync(AutoMatrixDetectionAsyncTaskArguments aArguments)
        {
            detection = Task.Run(() => RunAutoMatrixDetection(aArguments));
        }

        /// <summary>
        /// True while a detection started asynchronously runs; once it has finished, its result is
        /// handed out (once), else the result is null.
        /// </summary>
        public bool CheckIfAutoMatrixDetectionIsPending(out AutoMatrixDetectionAsyncTaskResult aResult)
        {
            aResult = null;
            Task<AutoMatrixDetectionAsyncTaskResult> running = detection;
            if (running == null)
                return false;
            if (!running.IsCompleted)
                return true;
            detection = null;
            if (running.IsFaulted)
                nqLog.LogException(running.Exception);
            else
                aResult = running.Result;
            return false;
        }

        /// <summary>
        /// Detects on the reference (GD.Memory.mReference) what the arguments ask for.
        /// </summary>
        public AutoMatrixDetectionAsyncTaskResult RunAutoMatrixDetection(AutoMatrixDetectionAsyncTaskArguments aArguments)
        {
            var settings = GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings;
            int top = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            int height = GD.Settings.CameraRepeatHeightCorrected_lines;
            int width = Math.Min(GD.Settings.StripeWidthTotalNumberOfUsedPixels, GD.Memory.mReference.Width);
            byte threshold = Math.Max(settings.MinimumMatrixDetectionThresholdInGrayValues,
                Math.Min(settings.MaximumMatrixDetectionThresholdInGrayValues, settings.ThresholdAsGrayValue));
            bool[] dark = Binarize(GD.Memory.mReference, top, width, height, threshold);
            double quality = settings.ContinuousLineQualityPercentage / 100.0;

            var result = new AutoMatrixDetectionAsyncTaskResult();
            bool[] labelColumn = Enumerable.Range(0, width).Select(x => !IsContinuous(dark, x, width, height, quality)).ToArray();
            List<Tuple<int, int>> lanes = Runs(labelColumn, settings.MinimumLabelWidthInPixel);
            if (aArguments.DoLaneDetection)
            {
                result.LaneDetectionSucceeded = lanes.Count > 0;
                if (lanes.Count > 0)
                {
                    float scale = GD.Settings.UserControlWindowScaleWidth;
                    var dividers = new List<int> { lanes[0].Item1 };
                    for (int i = 1; i < lanes.Count; i++)
                        dividers.Add((lanes[i - 1].Item2 + lanes[i].Item1) / 2);
                    dividers.Add(lanes[lanes.Count - 1].Item2);
                    result.LaneDividerPositions = dividers.Select(x => (int)(x * scale)).ToList();
                }
            }
            if (aArguments.DoLabelTopCorrection)
            {
                // The rows are looked at across the labels' columns only; the label top is the
                // first label row after a row of plain web, round the repeat.
                int[] columns = lanes.SelectMany(l => Enumerable.Range(l.Item1, l.Item2 - l.Item1)).ToArray();
                var gapRow = new bool[height];
                for (int y = 0; y < height; y++)
                {
                    int darkPixels = columns.Count(x => dark[y * width + x]);
                    gapRow[y] = columns.Length > 0 && Math.Max(darkPixels, columns.Length - darkPixels) >= quality * columns.Length;
                }
                int labelTop = -1;
                for (int y = 0; y < height && labelTop < 0; y++)
                    if (gapRow[(y + height - 1) % height] && !gapRow[y])
                        labelTop = y;
                if (labelTop < 0)
                    result.LabelTopCorrectionSucceeded = false;
                else
                {
                    // A label top in the lower half lies above the repeat's start.
                    int position = (labelTop > height / 2 ? labelTop - height : labelTop) - settings.LabelTopShiftInPixel;
                    if (Math.Abs(position) >= settings.LabelTopCorrectionMinimumVerticalShiftInPixel)
                    {
                        result.LabelTopCorrectionSucceeded = true;
                        result.LabelTopPosition = position;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The repeat's pixels darker than the threshold, row by row.
        /// </summary>
        private static unsafe bool[] Binarize(ExclusiveNativeBuffer aReference, int aTop, int aWidth, int aHeight, byte aThreshold)
        {
            var dark = new bool[aWidth * aHeight];
            using (new nqBufferLock(aReference))
            {
                int* pixels = (int*)aReference.MemoryPtr;
                for (int y = 0; y < aHeight; y++)
                {
                    int* row = pixels + (long)(aTop + y) * aReference.Width;
                    for (int x = 0; x < aWidth; x++)
                        dark[y * aWidth + x] = ((row[x] & 0xff) + ((row[x] >> 8) & 0xff) + ((row[x] >> 16) & 0xff)) < 3 * aThreshold;
                }
            }
            return dark;
        }

        private static bool IsContinuous(bool[] aDark, int aColumn, int aWidth, int aHeight, double aQuality)
        {
            int darkPixels = 0;
            for (int y = 0; y < aHeight; y++)
                if (aDark[y * aWidth + aColumn])
                    darkPixels++;
            return Math.Max(darkPixels, aHeight - darkPixels) >= aQuality * aHeight;
        }

        /// <summary>
        /// The runs of true at least aMinimumLength long: (first, end) each.
        /// </summary>
        private static List<Tuple<int, int>> Runs(bool[] aValues, int aMinimumLength)
        {
            var runs = new List<Tuple<int, int>>();
            for (int start = 0; start < aValues.Length; )
            {
                if (!aValues[start])
                {
                    start++;
                    continue;
                }
                int end = start;
                while (end < aValues.Length && aValues[end])
                    end++;
                if (end - start >= aMinimumLength)
                    runs.Add(Tuple.Create(start, end));
                start = end;
            }
            return runs;
        }
    }
}

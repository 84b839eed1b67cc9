using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using DomainObjects.Inspection;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem;

namespace TubeBase
{
    /// <summary>
    /// A measurement zone at work: each reticle's edge is the strongest step of the gray-value
    /// profile through its processing area (along the web for a vertical zone, across it for a
    /// horizontal one); the zone's distance is the second reticle's edge less the first's (the
    /// other way round in a rotated image), in millimetres. The distance on the reference is what
    /// later repeats are held against.
    /// </summary>
    public class nqDistanceMonitoringZone
    {
        public class MeasurementResult
        {
            public int ZoneId;
            public double DistanceInMillimeter = double.NaN;
            public double DifferenceInMillimeter = double.NaN;
            public MeasurementFailure MeasurementError;
        }

        public readonly MeasurementData Data;
        public double ReferenceDistanceInMillimeter = double.NaN;

        public nqDistanceMonitoringZone(MeasurementData aData)
        {
            Data = aData;
        }

        /// <summary>
        /// Measures the zone in an image (a ring snapshot: rows from its top line round the ring),
        /// the reference's columns found aRegX pixels to the right; against the reference distance
        /// unless aIsReference, which sets it.
        /// </summary>
        public MeasurementResult Measure(ExclusiveNativeBuffer aImage, int aRegX, bool aRotated, IDistanceMonitoringConfiguration aConfiguration, bool aIsReference)
        {
            var result = new MeasurementResult { ZoneId = Data.Id };
            if (Data.Reticles.Count < 2 || (!aIsReference && double.IsNaN(ReferenceDistanceInMillimeter)))
            {
                result.MeasurementError = MeasurementFailure.Incomplete;
                return result;
            }
            double? first = EdgePosition(aImage, Data.Reticles[0], aRegX, aConfiguration);
            double? second = EdgePosition(aImage, Data.Reticles[1], aRegX, aConfiguration);
            if (first == null || second == null)
            {
                result.MeasurementError = first == null ? MeasurementFailure.EdgesNotFound : MeasurementFailure.PatnerEdgesNotFound;
                return result;
            }
            double pixels = aRotated ? first.Value - second.Value : second.Value - first.Value;
            result.DistanceInMillimeter = GD.Settings.LinesToMillimeters(pixels);
            if (aIsReference)
            {
                ReferenceDistanceInMillimeter = result.DistanceInMillimeter;
                result.DifferenceInMillimeter = 0;
                return result;
            }
            result.DifferenceInMillimeter = result.DistanceInMillimeter - ReferenceDistanceInMillimeter;
            if (result.DifferenceInMillimeter < -Data.NegativeToleranceInMillimeter || result.DifferenceInMillimeter > Data.PositiveToleranceInMillimeter)
                result.MeasurementError = MeasurementFailure.OutOfTolerance;
            return result;
        }

        /// <summary>
        /// The sub-pixel position (image coordinates along the zone's direction) of the strongest
        /// edge in the reticle's processing area, none when no step reaches the edge threshold.
        /// </summary>
        private unsafe double? EdgePosition(ExclusiveNativeBuffer aImage, ReticleData aReticle, int aRegX, IDistanceMonitoringConfiguration aConfiguration)
        {
            bool vertical = Data.Orientation == MeasurementOrientation.Vertical;
            int left = aReticle.Location.X - aReticle.ProcessingAreaWidth / 2, top = aReticle.Location.Y - aReticle.ProcessingAreaHeight / 2;
            int along = vertical ? aReticle.ProcessingAreaHeight : aReticle.ProcessingAreaWidth;
            int across = vertical ? aReticle.ProcessingAreaWidth : aReticle.ProcessingAreaHeight;
            var profile = new double[along];
            var line = new double[across];
            using (new nqBufferLock(aImage))
            {
                int* pixels = (int*)aImage.MemoryPtr;
                var snapshot = aImage as ExclusiveNativeSnapshootBuffer;
                for (int i = 0; i < along; i++)
                {
                    for (int j = 0; j < across; j++)
                    {
                        int x = Math.Max(0, Math.Min(aImage.Width - 1, left + aRegX + (vertical ? j : i)));
                        int y = top + (vertical ? i : j);
                        long row = snapshot != null ? snapshot.ApplyOffset(snapshot.TopLine, y) : Math.Max(0, Math.Min(aImage.Height - 1, y));
                        line[j] = ChannelValue(pixels[row * aImage.Width + x], aConfiguration.ColorChannel);
                    }
                    profile[i] = Evaluate(line, Data.EvaluationMode);
                }
            }
            profile = Smooth(profile, aConfiguration.FilterType);
            // The step between the neighbours of each pixel; an edge is the run of one sign
            // around the strongest step.
            var gradient = new double[along];
            int peak = -1;
            for (int i = 1; i < along - 1; i++)
            {
                gradient[i] = (profile[i + 1] - profile[i - 1]) / 2;
                if (Math.Abs(gradient[i]) >= aConfiguration.EdgeThreshold && (peak < 0 || Math.Abs(gradient[i]) > Math.Abs(gradient[peak])))
                    peak = i;
            }
            if (peak < 0)
                return null;
            double sign = Math.Sign(gradient[peak]);
            Func<int, double> strength = i => Math.Max(0, sign * gradient[i]);
            double position;
            if (aConfiguration.EdgeDetectionMethod == GrayValueProfilePreciseEdgeDetectionMethod.InflectionPoint)
            {
                double before = strength(peak - 1), after = strength(peak + 1), curvature = before - 2 * strength(peak) + after;
                position = peak + (curvature == 0 ? 0 : (before - after) / (2 * curvature));
            }
            else
            {
                double weights = 0, moments = 0;
                for (int i = peak; i > 0 && strength(i) >= aConfiguration.MinimumGradientPerEdgePixel; i--) { weights += strength(i); moments += i * strength(i); }
                for (int i = peak + 1; i < along - 1 && strength(i) >= aConfiguration.MinimumGradientPerEdgePixel; i++) { weights += strength(i); moments += i * strength(i); }
                position = moments / weights;
            }
            return (vertical ? top : left) + position;
        }

        private static double ChannelValue(int aPixel, GrayValueProfileChannelIndex aChannel)
        {
            int blue = aPixel & 0xff, green = (aPixel >> 8) & 0xff, red = (aPixel >> 16) & 0xff;
            switch (aChannel)
            {
                case GrayValueProfileChannelIndex.Red: return red;
                case GrayValueProfileChannelIndex.Green: return green;
                case GrayValueProfileChannelIndex.Blue: return blue;
                default: return (red + green + blue) / 3.0;
            }
        }

        /// <summary>
        /// One value of the profile from the pixels across it.
        /// </summary>
        private static double Evaluate(double[] aLine, GrayValueProfileEvaluationMode aMode)
        {
            int centre = aLine.Length / 2;
            double[] neighbourhood = aLine.Skip(Math.Max(0, centre - 1)).Take(Math.Min(3, aLine.Length)).ToArray();
            switch (aMode)
            {
                case GrayValueProfileEvaluationMode.CenterOnly: return aLine[centre];
                case GrayValueProfileEvaluationMode.CenterWithAverageOfNeighbors: return neighbourhood.Average();
                case GrayValueProfileEvaluationMode.CenterWithMedianOfNeighbors: return neighbourhood.OrderBy(v => v).ElementAt(neighbourhood.Length / 2);
                default: return aLine.Average();
            }
        }

        private static double[] Smooth(double[] aProfile, GrayValueProfileFilterType aFilter)
        {
            if (aFilter == GrayValueProfileFilterType.None || aProfile.Length < 3)
                return aProfile;
            var smoothed = (double[])aProfile.Clone();
            for (int i = 1; i < aProfile.Length - 1; i++)
                smoothed[i] = aFilter == GrayValueProfileFilterType.Gauss
                    ? (aProfile[i - 1] + 2 * aProfile[i] + aProfile[i + 1]) / 4
                    : (aProfile[i - 1] + aProfile[i] + aProfile[i + 1]) / 3;
            return smoothed;
        }
    }

    /// <summary>
    /// The distance monitoring (licensed): the measurement zones of the settings, measured on the
    /// reference when made and on every inspected repeat after; while it runs (from Start to
    /// Stop) each measurement is written to a protocol (CSV) in the log folder, a new one after
    /// ResetCsvFile.
    /// </summary>
    public class nqDistanceMonitoring
    {
        public static readonly nqDistanceMonitoring Instance = new nqDistanceMonitoring();

        private List<nqDistanceMonitoringZone> zones = new List<nqDistanceMonitoringZone>();
        private bool running;
        private string csvFile;
        private bool measured;

        private nqDistanceMonitoring()
        {
        }

        public bool Enabled
        {
            get { return tsProductionLicense.IsDistanceMonitoringEnabled; }
        }

        /// <summary>
        /// Some zone has a result to show.
        /// </summary>
        public bool HasVisibleContent
        {
            get { return measured && zones.Count > 0; }
        }

        public IList<nqDistanceMonitoringZone> Zones
        {
            get { return zones; }
        }

        private static IDistanceMonitoringConfiguration Configuration
        {
            get { return GD.SystemSettings.DistanceMonitoringConfiguration; }
        }

        /// <summary>
        /// The zones of the settings, their reference distances measured on GD.Memory.mReference;
        /// a zone whose edges are not found there is marked ReferenceFailed.
        /// </summary>
        public void CreateZones(nqMeasurementSettings aSettings, bool aRotated)
        {
            var created = new List<nqDistanceMonitoringZone>();
            foreach (MeasurementData data in aSettings.MeasurementZones)
            {
                var zone = new nqDistanceMonitoringZone(data);
                data.ReferenceFailed = GD.Memory == null || zone.Measure(GD.Memory.mReference, 0, aRotated, Configuration, true).MeasurementError != MeasurementFailure.Success;
                created.Add(zone);
            }
            zones = created;
            measured = false;
        }

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        public void ResetCsvFile()
        {
            csvFile = null;
        }

        /// <summary>
        /// Measures every zone in a repeat; the results (one a zone) when some zone failed, else
        /// none. Each zone keeps its result.
        /// </summary>
        public nqDistanceMonitoringZone.MeasurementResult[] DoMeasure(ExclusiveNativeSnapshootBuffer aLive, int aRepeatCount, int aRegX, bool aRotated)
        {
            var results = Measure(aLive, aRegX, aRotated);
            foreach (var pair in zones.Zip(results, (zone, result) => new { zone, result }))
            {
                bool failed = pair.result.MeasurementError != MeasurementFailure.Success;
                pair.zone.Data.SetResult(failed, failed ? pair.result.MeasurementError.ToString()
                    : pair.result.DistanceInMillimeter.ToString("0.00", CultureInfo.InvariantCulture), aRepeatCount);
            }
            measured |= results.Length > 0;
            if (running)
                WriteProtocol(aRepeatCount, results);
            return results.Any(r => r.MeasurementError != MeasurementFailure.Success) ? results : null;
        }

        /// <summary>
        /// Measures the zones again in an earlier repeat and in the current one, each with its
        /// registration: true when a zone fails in either.
        /// </summary>
        public bool ReMeasure(ExclusiveNativeSnapshootBuffer aPrevious, ExclusiveNativeSnapshootBuffer aLive, int aRegXPrevious, int aRegX, bool aRotated)
        {
            return Measure(aPrevious, aRegXPrevious, aRotated).Concat(Measure(aLive, aRegX, aRotated))
                .Any(r => r.MeasurementError != MeasurementFailure.Success);
        }

        private nqDistanceMonitoringZone.MeasurementResult[] Measure(ExclusiveNativeBuffer aImage, int aRegX, bool aRotated)
        {
            return zones.Select(zone => zone.Measure(aImage, aRegX, aRotated, Configuration, false)).ToArray();
        }

        private void WriteProtocol(int aRepeatCount, nqDistanceMonitoringZone.MeasurementResult[] aResults)
        {
            if (csvFile == null)
            {
                Directory.CreateDirectory(nqDirectory.pathLog);
                csvFile = Path.Combine(nqDirectory.pathLog, "DistanceMonitoring_" + DateTime.Now.ToString(nqFile.CasualDateTimeFormat) + ".csv");
                File.AppendAllText(csvFile, "Time;Repeat;Zone;Distance_mm;Difference_mm;Result" + Environment.NewLine);
            }
            string time = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            File.AppendAllLines(csvFile, aResults.Select(r => string.Join(";", time, aRepeatCount, r.ZoneId,
                r.DistanceInMillimeter.ToString("0.000", CultureInfo.InvariantCulture), r.DifferenceInMillimeter.ToString("0.000", CultureInfo.InvariantCulture), r.MeasurementError)));
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;

namespace TubeBase
{
    /// <summary>
    /// The shortest, average and longest of the times (ticks) or values registered since the
    /// last collection.
    /// </summary>
    public class StatisticEntry
    {
        public long MinTime = long.MaxValue;
        public long MaxTime = long.MinValue;
        public long Count;
        private long sum;

        public double AvgTime
        {
            get { return Count == 0 ? 0 : sum / (double)Count; }
        }

        public void Register(long aValue)
        {
            MinTime = Math.Min(MinTime, aValue);
            MaxTime = Math.Max(MaxTime, aValue);
            sum += aValue;
            Count++;
        }
    }

    public delegate void MinAvgMaxHandler(long aMin, double aAverage, long aMax);
    public delegate void DataOverrunHandler(long aAcquiredLines, long aProcessedLines, long aMaxPendingLinesWarn, long aMaxPendingLinesCritical, long aMaxPendingLinesMessage);

    /// <summary>
    /// The lines the cameras brought and the data processing took, the lag between them, the
    /// machine speed and the times of the processing steps; each step's min/avg/max is reported
    /// every ReportEvery registrations.
    /// </summary>
    public class tsStatistic
    {
        public const int ReportEvery = 100;

        public event MinAvgMaxHandler NewStoreStripeStatisticEvent, NewGuiFrameTimeStatisticEvent, NewRegistrationHistogramMethodStatisticEvent,
            NewRegistrationNCCMethodStatisticEvent, NewInspectionStatisticEvent, NewProcessNewStripesStatisticEvent, NewLineLagStatisticEvent;
        public event DataOverrunHandler NewDataOverrunEvent;
        public event Action ResetStatusLedEvent;

        /// <summary>
        /// Lines each stripe camera brought since the start.
        /// </summary>
        public readonly long[] AccumulatedLines = new long[tsSettings.MaxNumberOfStripeCameras];
        public long ProcessedLines;
        /// <summary>
        /// Lines processed since the snapshot recording or the roll map last started counting.
        /// </summary>
        public long CurrentLastProcessedLines;
        public double AverageMachineSpeed_m_per_sec;
        public double HardwareBasedShortAverageMachineSpeed_m_per_sec;

        private readonly StatisticEntry[] entries = Enumerable.Range(0, 7).Select(i => new StatisticEntry()).ToArray();
        private ulong lastHardwareTimestamp;
        private long speedLines, speedStartTimestamp = Stopwatch.GetTimestamp();

        public long AccumulatedLines0
        {
            get { return AccumulatedLines[0]; }
        }

        /// <summary>
        /// Lines brought and not yet processed.
        /// </summary>
        public long LineLag
        {
            get { return AccumulatedLines0 - ProcessedLines; }
        }

        /// <summary>
        /// A stripe arrived: aAcquiredLines gets the lines each camera brought (its stripe and the
        /// stripes of its missed triggers, by which the camera thread moved its top line), which
        /// are counted; the speed follows from the camera clock (0.1 µs ticks) and, when the lag
        /// passes the ring's limits, the data overrun is told.
        /// </summary>
        public void NewStripeArrived(int[] aMissedTriggers, ulong aHardwareTimestamp, int[] aAcquiredLines, int aNumberOfCameras)
        {
            for (int i = 0; i < aNumberOfCameras; i++)
                AccumulatedLines[i] += aAcquiredLines[i] = (1 + aMissedTriggers[i]) * GD.Settings.CameraStripeHeight_lines;
            double stripe_m = aAcquiredLines[0] * GD.Settings.CameraResolution_mm / 1000.0;
            if (lastHardwareTimestamp != 0 && aHardwareTimestamp > lastHardwareTimestamp)
                HardwareBasedShortAverageMachineSpeed_m_per_sec = stripe_m / ((aHardwareTimestamp - lastHardwareTimestamp) / 1e7);
            lastHardwareTimestamp = aHardwareTimestamp;
            speedLines += aAcquiredLines[0];
            double seconds = (Stopwatch.GetTimestamp() - speedStartTimestamp) / (double)Stopwatch.Frequency;
            if (seconds > 0)
                AverageMachineSpeed_m_per_sec = speedLines * GD.Settings.CameraResolution_mm / 1000.0 / seconds;
            Register(6, LineLag, NewLineLagStatisticEvent);
            long ring = GD.Memory?.StripedBitmapRingBuffer.Height ?? long.MaxValue;
            if (LineLag > ring / 2)
                NewDataOverrunEvent?.Invoke(AccumulatedLines0, ProcessedLines, ring / 2, 3 * ring / 4, ring);
        }

        /// <summary>
        /// A repeat was processed: the data processing moved aLines (and aSkippedLines it did not
        /// look at) further.
        /// </summary>
        public void RepeatProcessed(int aLines, int aSkippedLines)
        {
            ProcessedLines += aLines + aSkippedLines;
            CurrentLastProcessedLines += aLines + aSkippedLines;
        }

        public void ResetCurrentLastProcessedLinesCounters()
        {
            CurrentLastProcessedLines = 0;
        }

        public void ResetAverageMachineSpeedStatistic()
        {
            speedLines = 0;
            speedStartTimestamp = Stopwatch.GetTimestamp();
            AverageMachineSpeed_m_per_sec = 0;
            lastHardwareTimestamp = 0;
            HardwareBasedShortAverageMachineSpeed_m_per_sec = 0;
            ResetStatusLedEvent?.Invoke();
        }

        /// <summary>
        /// All cameras count from the first camera's lines again (after one lost stripes).
        /// </summary>
        public void SynchroniseStatisticCounters(int aNumberOfCameras)
        {
            for (int i = 1; i < aNumberOfCameras; i++)
                AccumulatedLines[i] = AccumulatedLines[0];
        }

        public void RegisterStoreStripeTime(long aTicks) { Register(0, aTicks, NewStoreStripeStatisticEvent); }
        public void RegisterGuiFrameTime(long aTicks) { Register(1, aTicks, NewGuiFrameTimeStatisticEvent); }
        public void RegisterRegistrationHistogramMethodTime(long aTicks) { Register(2, aTicks, NewRegistrationHistogramMethodStatisticEvent); }
        public void RegisterRegistrationNCCMethodTime(long aTicks) { Register(3, aTicks, NewRegistrationNCCMethodStatisticEvent); }
        public void RegisterInspectionTime(long aTicks) { Register(4, aTicks, NewInspectionStatisticEvent); }
        public void RegisterProcessNewStripesTime(long aTicks) { Register(5, aTicks, NewProcessNewStripesStatisticEvent); }

        private void Register(int aIndex, long aValue, MinAvgMaxHandler aReport)
        {
            StatisticEntry entry = entries[aIndex];
            entry.Register(aValue);
            if (entry.Count >= ReportEvery)
            {
                entries[aIndex] = new StatisticEntry();
                aReport?.Invoke(entry.MinTime, entry.AvgTime, entry.MaxTime);
            }
        }
    }

    /// <summary>
    /// The steps of the fine inspection whose times are collected (min-max images, defect
    /// detection, blob filter); the numbers index the collected entries.
    /// </summary>
    public enum fiStatisticEntry
    {
        TicksSum_MM, TicksBlur_MM, TicksSplit_MM, TicksMinMax_MM, TicksErode_MM, TicksDilate_MM,
        TicksSum_DD, TicksComparision_DD, TicksLaneMask_DD, TicksMorphology_DD, TicksBlobFilter_DD, TicksErrorAssign_DD,
        BlobFilter_Total, BlobFilter_PostProcess, BlobFilter_ProcessImage_Total, BlobFilter_ProcessImage_BuildObjectsMap,
        BlobFilter_ProcessImage_ResetObjectsInfo, BlobFilter_ProcessImage_CollectObjectsInfo, BlobFilter_ProcessImage_ProcessBlobs,
        BlobFilter_ProcessImage_Sort,
    }

    /// <summary>
    /// The fine inspection's step times; SyncCount ends a repeat, and every ReportEvery repeats
    /// the entries are handed out.
    /// </summary>
    public class tsStatisticFI
    {
        public event Action<StatisticEntry[]> fiCollectedStatisticEvent;

        private StatisticEntry[] entries = NewEntries();
        private int repeats;

        private static StatisticEntry[] NewEntries()
        {
            return Enum.GetValues(typeof(fiStatisticEntry)).Cast<fiStatisticEntry>().Select(e => new StatisticEntry()).ToArray();
        }

        public void RegisterTimeTicks(fiStatisticEntry aEntry, long aTicks)
        {
            entries[(int)aEntry].Register(aTicks);
        }

        public void SyncCount()
        {
            if (++repeats < tsStatistic.ReportEvery)
                return;
            StatisticEntry[] collected = entries;
            entries = NewEntries();
            repeats = 0;
            fiCollectedStatisticEvent?.Invoke(collected);
        }
    }

    /// <summary>
    /// Debug commands of the hot keys: save the images of the next defects, generate defects.
    /// </summary>
    public class tsDebug
    {
        public event Action<int> EmergencySaveImages;
        public event Action<int> EmergencyGenerateDefects;

        public void RaiseEmergencySaveImagesEvent(int aCount) { EmergencySaveImages?.Invoke(aCount); }
        public void RaiseEmergencyGenerateDefectsEvent(int aCount) { EmergencyGenerateDefects?.Invoke(aCount); }
    }

    /// <summary>
    /// Managed data kept over the repeats: the roll histories behind the reports.
    /// </summary>
    public class tsManagedMemory
    {
        /// <summary>
        /// A new job: its reports start without the rolls before.
        /// </summary>
        public void ClearReportHistory()
        {
            GD.Production.ActiveRollDefectHistory.Clear();
            GD.Production.InactiveRollDefectHistory.Clear();
            GD.Production.CopyRollDefectHistory.Clear();
        }
    }
}

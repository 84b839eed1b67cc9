using System;
using System.Drawing;
using System.IO;
using System.Threading;

using Native;
using TubeBase.ImageProcessing;
using TubeLog;
using TubeSystem;

namespace TubeBase
{
    /// <summary>
    /// Records snapshots of the web: a repeat at least the minimum distance after the last one
    /// is copied into the snapshot buffer and written by the recording thread into the
    /// destination folder, named by job, position (m or ft) and repeat. ThreadStop tells that the
    /// thread ended.
    /// </summary>
    public class nqSnapshotRecordingClass : IDisposable
    {
        public event nqThreadStop ThreadStop;

        private readonly ExclusiveNativeBuffer snapshot;
        private readonly bool metric;
        private readonly string jobName;
        private readonly long minimumDistance_lines;
        private readonly double resolution_mm;
        private readonly string destination;
        private readonly ImageFileFormat format;
        private readonly nqThread thread;
        private readonly AutoResetEvent snapshotTaken = new AutoResetEvent(false);
        private volatile bool finish;
        private volatile bool writing;
        private long lastAcceptedLines = long.MinValue;
        private long acceptedLines;
        private int acceptedRepeat;

        public nqSnapshotRecordingClass(ExclusiveNativeBuffer aSnapshot, bool aMetric, string aJobName, long aMinimumDistance_lines,
            double aResolution_mm, string aDestination, ImageFileFormat aFormat)
        {
            snapshot = aSnapshot;
            metric = aMetric;
            jobName = aJobName;
            minimumDistance_lines = aMinimumDistance_lines;
            resolution_mm = aResolution_mm;
            destination = aDestination;
            format = aFormat;
            Directory.CreateDirectory(destination);
            thread = nqSnapshotRecordingThreadFactory.Instance.CreateThread(Record, id => ThreadStop?.Invoke(id));
            thread.Start();
        }

        /// <summary>
        /// The last snapshot is written and the processed lines are the minimum distance further.
        /// </summary>
        public bool CanAcceptSnapshot(long aCurrentLastProcessedLines)
        {
            return !writing && aCurrentLastProcessedLines >= lastAcceptedLines + minimumDistance_lines;
        }

        /// <summary>
        /// Copies the repeat (the region's used lines) into the snapshot buffer for the thread to
        /// write.
        /// </summary>
        public void AcceptSnaphsot(long aCurrentLastProcessedLines, ExclusiveNativeSnapshootBuffer aRegion, int aRepeatCounterTotal)
        {
            writing = true;
            snapshot.CopyLines(aRegion, 0, 0, 0, Math.Min(aRegion.RowsInUse, snapshot.Height));
            snapshot.ColumnsInUse = Math.Min(aRegion.ColumnsInUse, snapshot.Width);
            snapshot.RowsInUse = Math.Min(aRegion.RowsInUse, snapshot.Height);
            lastAcceptedLines = acceptedLines = aCurrentLastProcessedLines;
            acceptedRepeat = aRepeatCounterTotal;
            snapshotTaken.Set();
        }

        private void Record(int aThreadID)
        {
            while (true)
            {
                snapshotTaken.WaitOne();
                if (finish)
                    return;
                try
                {
                    double position_m = acceptedLines * resolution_mm / 1000.0;
                    string position = metric ? string.Format("{0:0.0}m", position_m) : string.Format("{0:0.0}ft", AuxiliaryFunctions.Convert.Length.From_m_To_ft(position_m));
                    string name = nqFile.MakeSafeFileName(string.Format("{0}_{1}_{2}_{3}", jobName, DateTime.Now.ToString(nqFile.CasualDateTimeFormat), position, acceptedRepeat), '_');
                    Bitmap bitmap = null;
                    snapshot.ToBitmap2(ref bitmap, false, null, null, null, null);
                    using (bitmap)
                        bitmap.Save(Path.Combine(destination, name + "." + (string)format), format.Format);
                }
                catch (Exception ex)
                {
                    nqLog.LogException(ex, "A snapshot can't be written.");
                }
                writing = false;
            }
        }

        public void Dispose()
        {
            finish = true;
            snapshotTaken.Set();
            nqThread stopped = thread;
            nqBaseThread.TerminateThread(ref stopped, 5000);
        }
    }

    /// <summary>
    /// Threads that write the web's snapshots.
    /// </summary>
    public class nqSnapshotRecordingThreadFactory : nqThreadFactory<nqSnapshotRecordingThreadFactory>
    {
    }
}

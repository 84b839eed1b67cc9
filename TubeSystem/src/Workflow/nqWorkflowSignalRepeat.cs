/*
 * Holds one signal of the workflow queue with its repeat targets, enqueue repeats and a skipped
 * flag.
 */
using System;

namespace TubeSystem.Workflow
{
    public class nqWorkflowSignalRepeat : IComparable<nqWorkflowSignalRepeat>
    {
        public long DistanceSignalToTargetRepeatAtSyncTime = -1;
        public long TargetPosition_lines;
        public double StopTargetRepeat = -1;
        public double DefectTargetRepeat = -1;
        public double EnqueueStopSignalOnRepeatNumber = -1;
        public double EnqueueDefectSignalOnRepeatNumber = -1;
        public double DefectPosition = -1;

        private bool skipped = false;

        public nqWorkflowSignalRepeat()
        {
        }

        public bool IsSkipped
        {
            get { return skipped; }
        }

        public bool Skip(double threshold)
        {
            bool result = skipped;
            // The flag is set only when StopTargetRepeat exceeds threshold, but the result is true
            // whenever the entry was not skipped before. A target of 15.5 with threshold 14 marks
            // it and returns true, and a later call returns false. With threshold 16 it stays
            // unmarked and keeps returning true.
            skipped = skipped || StopTargetRepeat > threshold;

            return !result;
        }

        public int CompareTo(nqWorkflowSignalRepeat other)
        {
            return EnqueueStopSignalOnRepeatNumber.CompareTo(other.EnqueueStopSignalOnRepeatNumber);
        }

        public override string ToString()
        {
            return String.Format("DefectPosition: {0}, DistanceSignalToTargetRepeatAtSyncTime: {1}, StopTargetRepeat: {2}, EnqueueOnRepeatNumber: {3}",
                DefectPosition, this.DistanceSignalToTargetRepeatAtSyncTime, this.StopTargetRepeat, this.EnqueueStopSignalOnRepeatNumber);
        }
    }
}

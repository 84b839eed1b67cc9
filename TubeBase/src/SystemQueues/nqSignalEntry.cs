using System;

namespace TubeBase.SystemQueues
{
    /// <summary>
    /// Who queued a signal: the inspection, the measurement or the workflow (rewinder).
    /// </summary>
    public enum EntrySource
    {
        INSPECTION,
        MEASUREMENT,
        WORKFLOW,
        Workflow = WORKFLOW,
    }

    /// <summary>
    /// A signal (defect, slow-down, final stop) due when the camera position reaches
    /// SignalPosition, with the registration of the repeat it came from.
    /// </summary>
    public struct nqSignalEntry
    {
        public long dataline;
        public int RegX;
        public int RegY;
        public double RegQuality;
        /// <summary>
        /// Asked with the camera position when the signal is reached; false keeps the output off.
        /// None: the signal is always given.
        /// </summary>
        public Func<long, bool> func;
        public bool IsSkipable;
        public int RepeatID;
        public long SignalPosition;
        public EntrySource SignalSource;

        public override string ToString()
        {
            return string.Format("{0}@{1} (repeat {2}, line {3}{4})", SignalSource, SignalPosition, RepeatID, dataline, IsSkipable ? ", skippable" : "");
        }
    }

    /// <summary>
    /// A defect of the defect queue: where it was found (value: the position index of its repeat)
    /// and the lines and registration to show it again.
    /// </summary>
    public struct nqErrorEntry
    {
        public long datalinePrev;
        public int RegXPrev;
        public long dataline;
        public int RegX;
        public int RegY;
        public double RegQuality;
        public int RepeatID;
        public bool IsSkippable;
        public long value;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TubeBase.SystemQueues
{
    /// <summary>
    /// The signals waiting for the camera position, oldest (or, priority inserted, nearest) first.
    /// Process hands the due ones out and keeps an output on for the signal's duration; a full
    /// ring drops its oldest entry.
    /// </summary>
    public class nqRingBufferWithPriority<TEntry, TKey> where TKey : IComparable<TKey>, IConvertible
    {
        public delegate void ReachedSignalHandler(TEntry signal, long aCurrentCameraPosition, long aPosition);

        /// <summary>
        /// A signal was reached: the camera position passed its position.
        /// </summary>
        public event ReachedSignalHandler EvtReachedSignal;

        private readonly List<TEntry> entries = new List<TEntry>();
        private readonly object entriesLock = new object();
        private readonly int capacity;
        private readonly Func<TEntry, TKey> position;
        private readonly Func<TEntry, int> repeatID;
        private readonly Func<TEntry, bool> isSkippable;
        private readonly Func<TEntry, Func<long, bool>> condition;
        private readonly Action<bool> output;

        private bool outputOn;
        private int stripesSinceSet;
        private readonly Stopwatch sinceSet = new Stopwatch();

        /// <summary>
        /// At least this long (ms) an output stays on, beside the stripes Process is given.
        /// </summary>
        public int SignalDurationTime_ms;

        /// <param name="aOutput">Switches the queue's output (e.g. the controller's defect bit).</param>
        public nqRingBufferWithPriority(int aCapacity, Func<TEntry, TKey> aPosition, Func<TEntry, int> aRepeatID,
            Func<TEntry, bool> aIsSkippable, Func<TEntry, Func<long, bool>> aCondition, Action<bool> aOutput)
        {
            capacity = aCapacity;
            position = aPosition;
            repeatID = aRepeatID;
            isSkippable = aIsSkippable;
            condition = aCondition;
            output = aOutput;
        }

        public int Count()
        {
            lock (entriesLock) return entries.Count;
        }

        /// <summary>
        /// Appends the entry behind all others.
        /// </summary>
        public void Enqueue(ref TEntry aEntry)
        {
            lock (entriesLock) Insert(entries.Count, aEntry);
        }

        /// <summary>
        /// Inserts the entry before the first one lying more than aEpsilon behind it, so entries
        /// within aEpsilon of each other keep the order they came in.
        /// </summary>
        public void OrderedInsertWithTolerance(ref TEntry aEntry, long aEpsilon)
        {
            double key = position(aEntry).ToDouble(null);
            lock (entriesLock)
            {
                int index = entries.FindIndex(e => position(e).ToDouble(null) > key + aEpsilon);
                Insert(index < 0 ? entries.Count : index, aEntry);
            }
        }

        private void Insert(int aIndex, TEntry aEntry)
        {
            entries.Insert(aIndex, aEntry);
            if (entries.Count > capacity)
                entries.RemoveAt(0);
        }

        /// <summary>
        /// Empties the queue and switches its output off.
        /// </summary>
        public void Clear()
        {
            lock (entriesLock) entries.Clear();
            SwitchOutput(false);
        }

        /// <summary>
        /// Drops, without signalling, the entries whose position lies before aPosition.
        /// </summary>
        public void ClearOldEntries(TKey aPosition)
        {
            lock (entriesLock) entries.RemoveAll(e => position(e).CompareTo(aPosition) < 0);
        }

        /// <summary>
        /// Drops the entries that match; aSwitchOutputOff also ends a signal being given.
        /// </summary>
        public void RemoveEntries(Func<TEntry, bool> aMatch, bool aSwitchOutputOff)
        {
            lock (entriesLock) entries.RemoveAll(e => aMatch(e));
            if (aSwitchOutputOff)
                SwitchOutput(false);
        }

        /// <summary>
        /// Drops the skippable entries of the repeat; true when there was one.
        /// </summary>
        public bool SkipWorkflowSignal(int aRepeatID)
        {
            lock (entriesLock) return entries.RemoveAll(e => repeatID(e) == aRepeatID && isSkippable(e)) > 0;
        }

        /// <summary>
        /// Called once a stripe: hands out the entries at the head that the camera position
        /// reached (aDynStopDistance lines early when not negative), switching the output on when
        /// aSignalEnabled, and off again after aSignalDuration_stripes stripes (and
        /// SignalDurationTime_ms). aIsSetSignal tells a signal was given now; the result tells the
        /// output changed, so the controller's outputs need a refresh.
        /// </summary>
        public bool Process(out bool aIsSetSignal, long aCurrentCameraPosition, int aSignalDuration_stripes, bool aSignalEnabled, long aDynStopDistance)
        {
            aIsSetSignal = false;
            bool changed = false;
            if (outputOn && ++stripesSinceSet >= aSignalDuration_stripes && sinceSet.ElapsedMilliseconds >= SignalDurationTime_ms)
                changed = SwitchOutput(false);

            long reachedAt = aCurrentCameraPosition + Math.Max(0, aDynStopDistance);
            while (true)
            {
                TEntry entry;
                lock (entriesLock)
                {
                    if (entries.Count == 0 || position(entries[0]).ToInt64(null) > reachedAt)
                        break;
                    entry = entries[0];
                    entries.RemoveAt(0);
                }
                EvtReachedSignal?.Invoke(entry, aCurrentCameraPosition, position(entry).ToInt64(null));
                Func<long, bool> isDue = condition(entry);
                if (aSignalEnabled && (isDue == null || isDue(aCurrentCameraPosition)))
                {
                    aIsSetSignal = true;
                    stripesSinceSet = 0;
                    sinceSet.Restart();
                    changed |= SwitchOutput(true);
                }
            }
            return changed;
        }

        private bool SwitchOutput(bool aOn)
        {
            if (outputOn == aOn)
                return false;
            outputOn = aOn;
            output?.Invoke(aOn);
            return true;
        }

        public override string ToString()
        {
            lock (entriesLock) return string.Join(Environment.NewLine, entries.Select(e => e.ToString()));
        }
    }

    /// <summary>
    /// The defects of the defect queue, the newest last; entries too far behind the camera and the
    /// oldest of a full queue are dropped.
    /// </summary>
    public class nqErrorQueue : IEnumerable<nqErrorEntry>
    {
        private readonly List<nqErrorEntry> entries = new List<nqErrorEntry>();
        private readonly int capacity;
        private readonly long maxDistance;

        public nqErrorQueue(int aCapacity, long aMaxDistance)
        {
            capacity = aCapacity;
            maxDistance = aMaxDistance;
        }

        /// <summary>
        /// A defect was queued or the queue was emptied.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Drops the defects more than the queue's distance behind the camera position.
        /// </summary>
        public void EnsureMaxDistance(long aCurrentCameraPosition)
        {
            lock (entries) entries.RemoveAll(e => aCurrentCameraPosition - e.value > maxDistance);
        }

        public void Enqueue(ref nqErrorEntry aEntry)
        {
            lock (entries)
            {
                entries.Add(aEntry);
                if (entries.Count > capacity)
                    entries.RemoveAt(0);
            }
            Changed?.Invoke();
        }

        public void Clear()
        {
            lock (entries) entries.Clear();
            Changed?.Invoke();
        }

        public IEnumerator<nqErrorEntry> GetEnumerator()
        {
            lock (entries) return entries.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

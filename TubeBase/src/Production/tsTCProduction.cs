using System;
using System.Collections.Concurrent;

namespace TubeBase
{
    /// <summary>
    /// The state of production with the traversing camera: its reference image and sequence,
    /// image stabilisation, the sync LEDs and the trigger positions found in the stripes.
    /// </summary>
    public class tsTCProduction
    {
        public bool SoftwareTriggerEnabled;
        public bool TakeReferenceImage;
        public bool TakeNewReferenceImageSequence;
        public bool IsContinuousTakeNewReferenceImageSequence;
        public int NumberOfReferenceImagesTakenSinceLastProgramReset;
        public int CurrentReferenceImageSequenceLength;
        public int NumberOfImages;
        /// <summary>
        /// The repeat at which the reference sequence started.
        /// </summary>
        public int RepeatCounterAtSequenceStart;

        public double ImageStabilizationRegistrationQuality;
        public int ImageStabilizationRegistrationY;
        /// <summary>
        /// Line averages of the reference and the live image, made by the stabilisation.
        /// </summary>
        public IntPtr ReferenceImagePartialLineAverage;
        public int ReferenceImagePartialLineAverage_Length;
        public IntPtr LiveImagePartialLineAverage;
        public int LiveImagePartialLineAverage_Length;

        public bool ReadSyncLedsState;
        public int CameraSyncLedsState;
        public readonly ConcurrentQueue<AbsLine_TopLine> TriggerAbsolutePositions_lines = new ConcurrentQueue<AbsLine_TopLine>();
        public long CurrentTriggerAbsolutePosition_lines;
        public int TriggerPosition_lines;

        private bool imageStabilizationEnabled;
        public bool ImageStabilizationEnabled
        {
            get { return imageStabilizationEnabled; }
            set
            {
                imageStabilizationEnabled = value;
                GD.SystemProvider.TraversingCamera.RaiseImageStabilizationEnabledChanged();
            }
        }

        public void IncrementNumberOfImages() { NumberOfImages++; }

        public void ResetImageStatistic()
        {
            NumberOfImages = 0;
            ImageStabilizationRegistrationQuality = 0;
            ImageStabilizationRegistrationY = 0;
        }

        public void IncrementReferenceImageSequenceLength() { CurrentReferenceImageSequenceLength++; }

        public void ResetReferenceImageSequenceLength() { CurrentReferenceImageSequenceLength = 0; }

        public void ResetNumberOfReferenceImagesTakenSinceLastProgramReset()
        {
            NumberOfReferenceImagesTakenSinceLastProgramReset = 0;
            GD.SystemProvider.TraversingCamera.RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChanged();
        }

        /// <summary>
        /// A new roll starts counting repeats at 0: the sequence's start moves back by the
        /// repeats counted so far.
        /// </summary>
        public void RevertRepeatCounterRelativeOfSequenceStart(int aRepeatCounterTotal)
        {
            RepeatCounterAtSequenceStart -= aRepeatCounterTotal;
        }
    }

    public static class nqConcurrentQueueExtensions
    {
        /// <summary>
        /// Takes every item out of the queue.
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> aQueue)
        {
            while (aQueue.TryDequeue(out T item)) { }
        }
    }
}

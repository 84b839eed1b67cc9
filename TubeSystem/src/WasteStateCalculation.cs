/*
 * Drives a waste state machine from a running defect count, once for each lane and once for the
 * whole web. WasteOperationControl.ProcessStates passes each active lane's result and mask to its
 * LaneWasteControl, which accumulates a count and runs the shared Calculate. It then counts
 * consecutive calls in which any active lane reported a masked defect and runs Calculate again for
 * the web state. Reset clears all counts and states, and the indexer reads lane states back.
 */
using System.Collections.Generic;

namespace TubeSystem
{
    internal static class WasteStateCalculation
    {
        /// <summary>
        /// Once the count reaches aActivationCount, the first call sets Waste|Start and later calls
        /// clear Start and set Sample every aSampleDistance defects. With activation 3 and distance
        /// 2, counts 3, 4 and 5 give Waste|Start, Waste and Waste|Sample. A count from 1 to
        /// aActivationCount-1 replaces everything with Error. A count of 0 gives Stop only if Waste
        /// was set, else None.
        /// </summary>
        public static void Calculate(int aActivationCount, int aSampleDistance, bool aStoreSamples, uint aAccumulatedDefects, ref WasteState aWasteState)
        {
            if (aAccumulatedDefects >= aActivationCount)
            {
                if (aWasteState.HasFlag(WasteState.Waste))
                {
                    aWasteState &= ~WasteState.Start;
                    // The modulo is evaluated only when aStoreSamples is true, and a zero
                    // aSampleDistance then throws DivideByZeroException.
                    if (aStoreSamples && (aAccumulatedDefects - aActivationCount) % aSampleDistance == 0)
                        aWasteState |= WasteState.Sample;
                    else
                        aWasteState &= ~WasteState.Sample;
                }
                else
                    aWasteState = WasteState.Waste | WasteState.Start;
            }
            else
            {
                if (aAccumulatedDefects > 0)
                    aWasteState = WasteState.Error;
                else
                {
                    if (aWasteState.HasFlag(WasteState.Waste))
                        aWasteState = WasteState.Stop;
                    else
                        aWasteState = WasteState.None;
                }
            }
        }
    }

    public class LaneWasteControl
    {
        public readonly int Lane = -1;
        public WasteState WasteState = WasteState.None;
        private uint AccumulatedDefects = 0;

        public LaneWasteControl(int aLane)
        {
            Lane = aLane;
        }

        public void Reset()
        {
            AccumulatedDefects = 0;
            WasteState = WasteState.None;
        }

        public void ProcessState(int aActivationCount, int aSampleDistance, bool aStoreSamples, uint aLaneResult, uint aLaneResultMask)
        {
            // Adds this call's result and ANDs the sum with the mask, so a zero mask clears the
            // count; with all mask bits set, a count of 2 plus a result of 1 gives 3.
            AccumulatedDefects = (AccumulatedDefects + aLaneResult) & aLaneResultMask;

            WasteStateCalculation.Calculate(aActivationCount, aSampleDistance, aStoreSamples, AccumulatedDefects, ref WasteState);
        }
    }

    public class WasteOperationControl
    {
        private uint WebAccumulatedDefects = 0;
        private List<LaneWasteControl> LaneWaste = new List<LaneWasteControl>();
        public WasteState WebWasteState = WasteState.None;
        
        public WasteOperationControl()
        {
            // Always creates 20 lanes, so aNumberOfActiveLanes above 20 makes ProcessStates throw
            // from the list indexer.
            for (int i = 0; i < 20; i++)
            {
                LaneWaste.Add(new LaneWasteControl(i));
            }
        }

        public WasteState this[int index]
        {
            get { return LaneWaste[index].WasteState; }
        }

        public int Count 
        {
            get { return LaneWaste.Count; }
        }

        public void Reset()
        {
            foreach (LaneWasteControl laneSamplingConstrain in LaneWaste)
            {
                laneSamplingConstrain.Reset();
            }
            WebAccumulatedDefects = 0;
            WebWasteState = WasteState.None;
        }

        public void ProcessStates(int aActivationCount, int aSampleDistance, bool aStoreSamples, uint[] aLaneResults, uint[] aLaneResultMasks, int aNumberOfActiveLanes)
        {
            bool webHasError = false;

            for (int lane = 0; lane < aNumberOfActiveLanes; lane++)
            {
                if ((aLaneResults[lane] & aLaneResultMasks[lane]) > 0)
                {
                    webHasError = true;
                }

                LaneWaste[lane].ProcessState(aActivationCount, aSampleDistance, aStoreSamples, aLaneResults[lane], aLaneResultMasks[lane]);
            }

            // Unlike the lane counts, the web count only runs over consecutive calls: one clean
            // call resets it to 0, which gives Stop after waste.
            if (webHasError)
                WebAccumulatedDefects += 1;
            else
                WebAccumulatedDefects = 0;


            WasteStateCalculation.Calculate(aActivationCount, aSampleDistance, aStoreSamples, WebAccumulatedDefects, ref WebWasteState);
        }
    }
}

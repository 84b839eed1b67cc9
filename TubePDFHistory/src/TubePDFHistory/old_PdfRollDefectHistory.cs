/*
 * Keeps the defect history of one roll. It holds a matrix with one state per label line and lane,
 * and two bitmasks per label line: one for lanes with defects, one for lanes with inspection off
 * plus a top bit set while inspection was on. It also keeps optional measurement-zone results per
 * repeat and running repeat and label counters. SetResults or FillNoInspectionResults and
 * SetMeasurementDefect write a repeat at the current LabelLineCounter and RepeatCounterTotal, so
 * they must come before IncrementRepeatAndLabelCounters moves both on. Readers take cells, masks,
 * label-line runs for the PDF chart, counts with inspection-off labels optionally counted as bad,
 * or a binary stream; Clear resets in place and CopyFrom overwrites from a same-sized instance.
 */
using System;
using System.Linq;

namespace TubeRollHistory
{
    public class PdfRollDefectHistory
    {
        /// <summary>
        /// Matrix and mask rows are sized from the two per-roll maxima, while maxNumberOfRepeats
        /// separately bounds the repeat counter and the measurement buffer. Label lines can
        /// therefore run past the rows, in which case writes are skipped and reads clamp.
        /// </summary>
        public PdfRollDefectHistory(int MaximumNumberOfRepeatsPerRoll, int nqSystemConst_MaxNumberOfImagesPerRepeat,
            int maxNumberOfLanes, int maxNumberOfRepeats = 250000, int maxNumberOfMeasurementZonesPerRepeat = 0)
        {
            // Example: 1000 repeats per roll with 4 images per repeat gives 4000 label lines, each
            // with maxNumberOfLanes matrix cells and one uint in each mask array.
            int numberOfLabelLinesToStore = MaximumNumberOfRepeatsPerRoll * nqSystemConst_MaxNumberOfImagesPerRepeat;
            rollDefectMatrix = (TubeRollHistory.nqRollDefectTypes[,])AuxiliaryFunctions.Memory.CreateArrayAndForceMemoryAllocation
                (typeof(TubeRollHistory.nqRollDefectTypes), new int[] { numberOfLabelLinesToStore, maxNumberOfLanes });
            labelCounterOfLane = new int[maxNumberOfLanes];
            defectiveLabelCounterOfLane = new int[maxNumberOfLanes];
            inspectionOffLabelCounterOfLane = new int[maxNumberOfLanes];
            // The zones field must be set before CreateMeasurementDefectBuffer runs, since that
            // method sizes each repeat's array from it. With zero zones no buffer is made and
            // measurementDefects stays null, which SetMeasurementDefect and GetMeasurementDefects
            // do not check.
            this.maxNumberOfMeasurementZonesPerRepeat = maxNumberOfMeasurementZonesPerRepeat;
            this.maxNumberOfRepeats = maxNumberOfRepeats;
            if (maxNumberOfMeasurementZonesPerRepeat > 0)
                CreateMeasurementDefectBuffer(maxNumberOfRepeats);
            imageDefects = (uint[])AuxiliaryFunctions.Memory.CreateArrayAndForceMemoryAllocation
                (typeof(uint), new int[] { numberOfLabelLinesToStore});
            imageInspectionOff = (uint[])AuxiliaryFunctions.Memory.CreateArrayAndForceMemoryAllocation
                (typeof(uint), new int[] { numberOfLabelLinesToStore });
        }

        /// <summary>
        /// Allocates all zone arrays up front, one per repeat, so SetMeasurementDefect writes by
        /// index with no allocation during the roll; the elapsed time goes to the internal trace.
        /// </summary>
        private void CreateMeasurementDefectBuffer(int maxNumberOfRepeats)
        {
            measurementDefects = new TubeRollHistory.nqRollMeasurementDefect[maxNumberOfRepeats][];
            //Create all subarrays: 
            System.Diagnostics.Stopwatch clearTimer = new System.Diagnostics.Stopwatch();
            clearTimer.Start();
            for (int i = 0; i < measurementDefects.Length; i++)
            {
                measurementDefects[i] = new TubeRollHistory.nqRollMeasurementDefect[maxNumberOfMeasurementZonesPerRepeat];
            }
            clearTimer.Stop();
            AuxiliaryFunctions.InternalTrace.WriteLine("CreateMeasurementDefectBuffer required {0:0.0000} ms", clearTimer.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Zeroes each zone array in place and keeps the allocations; the cost grows with repeats
        /// times zones, which the trace records.
        /// </summary>
        private void ClearMeasurementDefectBuffer()
        {
            System.Diagnostics.Stopwatch clearTimer = new System.Diagnostics.Stopwatch();
            clearTimer.Start();
            for (int i = 0; i < measurementDefects.Length; i++)
            {
                Array.Clear(measurementDefects[i], 0, maxNumberOfMeasurementZonesPerRepeat);
            }
            clearTimer.Stop();
            AuxiliaryFunctions.InternalTrace.WriteLine("ClearMeasurementDefectBuffer required {0:0.0000} ms", clearTimer.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Repeats counted so far; also the index of the repeat whose results are being written
        /// now.
        /// </summary>
        public int RepeatCounterTotal { get; private set; } = 0;
        /// <summary>
        /// Raised at most once per repeat, guarded by lastDefectiveRepeat.
        /// </summary>
        public int DefectiveRepeatCounterTotal { get; private set; } = 0;
        /// <summary>
        /// Inspection-off repeats are not subtracted here; GetGoodRepeatCounterTotal does that on
        /// request.
        /// </summary>
        public int GoodRepeatCounterTotal { get { return RepeatCounterTotal - DefectiveRepeatCounterTotal; } }
        
        /// <summary>
        /// First label line of the current repeat; grows by the images per lane with each repeat
        /// and may exceed the matrix rows.
        /// </summary>
        public int LabelLineCounter { get; private set; } = 0;
        public int LabelCounterTotal { get; private set; } = 0;
        public int DefectiveLabelCounterTotal { get; private set; } = 0;
        public int GoodLabelCounterTotal { get { return LabelCounterTotal - DefectiveLabelCounterTotal; } }

        /// <summary>
        /// This class only resets and copies it; its value comes through the public setter.
        /// </summary>
        public int MeasurementDefectCounter { get; set; } = 0;

        /// <summary>
        /// Indexed [labelLine, lane]. Cleared cells read as InspectionDisabled, the enum's zero
        /// value.
        /// </summary>
        private TubeRollHistory.nqRollDefectTypes[,] rollDefectMatrix;
        private TubeRollHistory.nqRollMeasurementDefect[][] measurementDefects;
        private int[] labelCounterOfLane;
        private int[] defectiveLabelCounterOfLane;
        // Repeats and labels that passed while the inspection was off; the getters with a bool
        // count them as bad or as good.
        private int inspectionOffRepeatCounterTotal = 0;
        private int inspectionOffLabelCounterTotal = 0;
        private int[] inspectionOffLabelCounterOfLane;
        private int maxNumberOfMeasurementZonesPerRepeat = 0;
        private int maxNumberOfRepeats = 0;
        /// <summary>
        /// -1 means no repeat has been counted yet, so a defect in repeat 0 still counts. Comparing
        /// it with RepeatCounterTotal keeps DefectiveRepeatCounterTotal from rising twice for one
        /// repeat.
        /// </summary>
        private int lastDefectiveRepeat = -1;
        /// <summary>
        /// Bit n is set when lane n had a defect on that label line; defects in lanes 0 and 2 give
        /// 0x5.
        /// </summary>
        private uint[] imageDefects;
        /// <summary>
        /// Bit n is set when lane n was inactive, plus GlobalInspectionOn when inspection was
        /// enabled for the line.
        /// </summary>
        private uint[] imageInspectionOff;
        /// <summary>
        /// A set bit means inspection on, so a zero entry reads as inspection disabled. That
        /// includes a line never written and a line after Clear.
        /// </summary>
        private const uint GlobalInspectionOn = 0x80000000;

        /// <summary>
        /// Only the upper row bound is checked. Beyond it InvalidLabelLineRequested comes back,
        /// while a negative line or an out-of-range lane throws IndexOutOfRangeException.
        /// </summary>
        public TubeRollHistory.nqRollDefectTypes Get(int labelLine, int laneID)
        {
            if (labelLine < rollDefectMatrix.GetLength(0))
                return rollDefectMatrix[labelLine, laneID];
            else
                return TubeRollHistory.nqRollDefectTypes.InvalidLabelLineRequested;
        }

        /// <summary>
        /// Lines past the array return 0, so no defect symbols are drawn there.
        /// </summary>
        public uint GetImageDefects(int labelLine)
        {
            if (labelLine < imageDefects.GetLength(0))
                return imageDefects[labelLine];
            return 0;
        }

        public uint GetImageInspectionOff(int labelLine)
        {
            if (labelLine < imageInspectionOff.GetLength(0))
                return imageInspectionOff[labelLine];
            return 0;
        }

        /// <summary>
        /// Returns the stored array itself, so changes made by the caller change the history.
        /// Throws when no measurement buffer exists.
        /// </summary>
        public TubeRollHistory.nqRollMeasurementDefect[] GetMeasurementDefects(int repeat)
        {
            return measurementDefects[repeat];
        }

        /// <summary>
        /// Writes one cell of the current repeat at label line LabelLineCounter +
        /// imageNumberWithinCurrentRepeat (8 + 2 = 10) and counts a Defect as SetResults does.
        /// Lines past the matrix are ignored.
        /// </summary>
        public void DebugSet(int imageNumberWithinCurrentRepeat, int laneID, TubeRollHistory.nqRollDefectTypes rollDefectType)
        {
            int labelLine = LabelLineCounter + imageNumberWithinCurrentRepeat;
            if (labelLine < rollDefectMatrix.GetLength(0))
            {
                rollDefectMatrix[labelLine, laneID] = rollDefectType;
                if (rollDefectType == TubeRollHistory.nqRollDefectTypes.Defect)
                {
                    ++DefectiveLabelCounterTotal;
                    ++defectiveLabelCounterOfLane[laneID];
                    if (RepeatCounterTotal != lastDefectiveRepeat)
                    {
                        ++DefectiveRepeatCounterTotal;
                        lastDefectiveRepeat = RepeatCounterTotal;
                        uint imageLaneMask = 1u << laneID;
                        imageDefects[labelLine] = imageDefects[labelLine] | imageLaneMask;
                    }
                }
            }
        }

        /// <summary>
        /// Reports Inspection-Results of one label line from Tube-Scan 
        /// </summary>
        public bool SetResults(int[,] aInspectionResults, System.Collections.Generic.IEnumerable<bool> aLanes,
            int aImagesPerLane, int aNumberOfLanes, uint[] aLaneResults, uint[] aLaneResultMasks, bool[] aImageLineDefectDetected,
            bool aStepperMotorStarted, bool aInspectionEnabled, bool aCountLabelsAsBadWhenLaneInspectionIsOff)
        {
            // Becomes the return value: true when any lane of any stored image of this repeat had
            // a defect.
            bool defectDetected = false;
            bool inspectionOff = false;
            // One image per label line: image i of the repeat goes to line LabelLineCounter + i.
            for (int i = 0; i < aImagesPerLane; i++) 
            {
                uint imageDefectMask = 0x00000000;
                uint imageInspectionOffMask = 0x00000000;
                uint imageLaneMask = 1u; // This init value has to be equal to the LSB location of the lane
                // Reset even for a line past the matrix, so the caller sees no earlier flag for
                // it.
                aImageLineDefectDetected[i] = false;
                int labelLine = LabelLineCounter + i;
                // Lines past capacity are skipped whole: no matrix cell, mask or counter changes.
                if (labelLine < rollDefectMatrix.GetLength(0)) 
                {
                    int iLane = 0;
                    // A fresh enumerator for each image. The lane loop stops at aNumberOfLanes or
                    // at the end of aLanes, whichever comes first.
                    System.Collections.Generic.IEnumerator<bool> inspectionAttributeEnumerator = aLanes.GetEnumerator();
                    while (iLane < aNumberOfLanes && inspectionAttributeEnumerator.MoveNext())
                    {
                        bool lane_active = inspectionAttributeEnumerator.Current;
                        // Lane iLane reads column iLane + 1 of row i, so lane 0 uses column 1 and
                        // column 0 is not read here.
                        int valneriai = iLane + 1;
                        // A positive result marks a defect whatever the lane's active state, so a
                        // defect wins over lane-off marking.
                        if (aInspectionResults[i, valneriai] > 0) 
                        {
                            ++DefectiveLabelCounterTotal;
                            ++defectiveLabelCounterOfLane[iLane];
                            if (RepeatCounterTotal != lastDefectiveRepeat) 
                            {
                                ++DefectiveRepeatCounterTotal;
                                lastDefectiveRepeat = RepeatCounterTotal;
                            }
                            rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.Defect;
                            aImageLineDefectDetected[i] = true;
                            defectDetected = true;
                            // The output arrays are written only for defective lanes; entries of
                            // other lanes keep whatever the caller passed in.
                            aLaneResults[iLane] = 1;
                            aLaneResultMasks[iLane] = 0xFFFFFFFF;
                            imageDefectMask |= imageLaneMask;
                        }
                        else 
                        {
                            // No defect on an active lane is a plain NoDefect.
                            if (lane_active) 
                            {
                                rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.NoDefect;
                            }
                            else 
                            {
                                // An inactive lane counts as inspected once the stepper motor has
                                // started.
                                if (aStepperMotorStarted) 
                                {
                                    rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.NoDefect;
                                }
                                else 
                                {
                                    rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.LaneDisabled;
                                    inspectionOff = true;
                                    // This bad-label count adds only to the total, not to the
                                    // lane's own defective counter; the lane keeps it as an
                                    // inspection-off label.
                                    if (aCountLabelsAsBadWhenLaneInspectionIsOff)
                                        ++DefectiveLabelCounterTotal;
                                    // A lane's inspection-off labels are added here, one per image
                                    // of a disabled lane. IncrementRepeatAndLabelCounters also
                                    // adds them for every lane while inspection is off.
                                    ++inspectionOffLabelCounterOfLane[iLane];
                                }
                                // Both inactive branches set the lane bit, so the chart hatches
                                // the lane even where the matrix says NoDefect because the motor
                                // had started.
                                imageInspectionOffMask |= imageLaneMask;
                            }
                        }
                        // Lane n maps to bit n, so lane 3 ends up at 0x8.
                        imageLaneMask <<= 1;
                        ++iLane;
                    }
                    // The masks replace any earlier value for the line, while the counters above
                    // add. Reporting the same repeat twice therefore counts twice but keeps one
                    // mask.
                    imageDefects[labelLine] = imageDefectMask;
                    // With this bit set the line counts as inspected. Left clear,
                    // GetInspectionDisabledIntervals reports the line.
                    if (aInspectionEnabled)
                        imageInspectionOffMask |= GlobalInspectionOn;
                    imageInspectionOff[labelLine] = imageInspectionOffMask;
                }
            }
            // The whole repeat counts bad, once, like a defective one.
            if (inspectionOff && aCountLabelsAsBadWhenLaneInspectionIsOff && RepeatCounterTotal != lastDefectiveRepeat)
            {
                ++DefectiveRepeatCounterTotal;
                lastDefectiveRepeat = RepeatCounterTotal;
            }
            return defectDetected;
        }

        /// <summary>
        /// Stores a repeat's states without results. Both output arrays are zeroed in full, and
        /// each cell gets NoDefect or LaneDisabled by the same rules as SetResults. No counter and
        /// neither mask is written, so those lines keep their earlier masks; after Clear these are
        /// zero and read as inspection disabled.
        /// </summary>
        public void FillNoInspectionResults(System.Collections.Generic.IEnumerable<bool>aLanes, 
            int aImagesPerLane, int aNumberOfLanes, uint[] aLaneResults, uint[] aLaneResultMasks, bool aStepperMotorStarted)
        {
            Array.Clear(aLaneResults, 0, aLaneResults.Length);
            Array.Clear(aLaneResultMasks, 0, aLaneResultMasks.Length);

            for (int i = 0; i < aImagesPerLane; i++) {
                int labelLine = LabelLineCounter + i;
                if (labelLine < rollDefectMatrix.GetLength(0)) {
                    int iLane = 0;
                    System.Collections.Generic.IEnumerator<bool> inspectionAttributeEnumerator = aLanes.GetEnumerator();
                    while (iLane < aNumberOfLanes && inspectionAttributeEnumerator.MoveNext()) {
                        bool lane_active = inspectionAttributeEnumerator.Current;
                        if (lane_active) {
                            rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.NoDefect;
                        }
                        else {
                            if (aStepperMotorStarted) {
                                rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.NoDefect;
                            }
                            else {
                                rollDefectMatrix[labelLine, iLane] = TubeRollHistory.nqRollDefectTypes.LaneDisabled;
                            }
                        }
                        ++iLane;
                    }
                }
            }
        }

        /// <summary>
        /// Writes into the current repeat's zone array. IncrementRepeatAndLabelCounters keeps
        /// RepeatCounterTotal below maxNumberOfRepeats, so the index fits the buffer. With no
        /// buffer, or a zoneId out of range, this throws.
        /// </summary>
        public void SetMeasurementDefect(int zoneId, double result, int errorCode)
        {
            measurementDefects[RepeatCounterTotal][zoneId].Result = result;
            measurementDefects[RepeatCounterTotal][zoneId].ErrorCode = errorCode;
        }

        public bool IncrementRepeatAndLabelCounters(int numberOfImagesPerLane, int numberOfLanes,
            System.Collections.Generic.IEnumerable<TubeContracts.Structs.LANEstruc> lanes, bool inspectionEnabled)
        {
            // Every lane carries labels, also one whose inspection is disabled (SetResults may
            // count those as bad), so all lanes up to numberOfLanes are counted.
            int[] activeLanes = Enumerable.Range(0, lanes.Take(numberOfLanes).Count()).ToArray();
            // With a limit of 250000 the counter stops at 249999. A full history returns false and
            // changes nothing, so the caller learns the roll cannot grow.
            if (RepeatCounterTotal+1 >= maxNumberOfRepeats)
                return false;
            ++RepeatCounterTotal;
            // Moves to the next repeat's first label line, even past the matrix rows.
            LabelLineCounter += numberOfImagesPerLane;
            // An inspection-off repeat is counted only when at least one lane is counted.
            if (!inspectionEnabled && activeLanes.Length>0)
                ++inspectionOffRepeatCounterTotal;

            // Each counted lane adds all its images, so 4 lanes with 3 images each add 12 labels
            // to LabelCounterTotal. More lanes than MaxNumberOfLanes throw
            // IndexOutOfRangeException.
            foreach (int laneId in activeLanes) 
            {
                labelCounterOfLane[laneId] += numberOfImagesPerLane;
                LabelCounterTotal+= numberOfImagesPerLane;
                if (!inspectionEnabled)
                {
                    inspectionOffLabelCounterTotal += numberOfImagesPerLane;
                    inspectionOffLabelCounterOfLane[laneId] += numberOfImagesPerLane;
                }
            }
            return true;
        }

        /// <summary>
        /// Resets every counter and zeroes every array in place, keeping the allocations for the
        /// next roll. The measurement buffer is cleared only when it exists.
        /// </summary>
        public void Clear()
        {
            RepeatCounterTotal = 0;
            DefectiveRepeatCounterTotal = 0;

            LabelLineCounter = 0; 
            LabelCounterTotal = 0;
            DefectiveLabelCounterTotal = 0;
            lastDefectiveRepeat = -1;
            inspectionOffRepeatCounterTotal = 0;
            inspectionOffLabelCounterTotal = 0;
            Array.Clear(inspectionOffLabelCounterOfLane, 0, inspectionOffLabelCounterOfLane.Length);

            MeasurementDefectCounter = 0;
            Array.Clear(rollDefectMatrix, 0, rollDefectMatrix.Length);
            Array.Clear(labelCounterOfLane, 0, labelCounterOfLane.Length);
            Array.Clear(defectiveLabelCounterOfLane, 0, defectiveLabelCounterOfLane.Length);

            if (measurementDefects != null)
                ClearMeasurementDefectBuffer();

            Array.Clear(imageDefects, 0, imageDefects.Length);
            Array.Clear(imageInspectionOff, 0, imageInspectionOff.Length);
        }

        /// <summary>
        /// Scalars are assigned, and arrays are copied into this instance's own arrays using this
        /// instance's lengths, so each source array must be at least as long. The matrix copies
        /// element by element in row order, which lines up only when both have the same shape.
        /// </summary>
        public void CopyFrom(PdfRollDefectHistory from)
        {
            RepeatCounterTotal = from.RepeatCounterTotal;
            DefectiveRepeatCounterTotal = from.DefectiveRepeatCounterTotal;

            LabelLineCounter = from.LabelLineCounter;
            LabelCounterTotal = from.LabelCounterTotal;
            DefectiveLabelCounterTotal = from.DefectiveLabelCounterTotal;
            lastDefectiveRepeat = from.lastDefectiveRepeat;
            inspectionOffRepeatCounterTotal = from.inspectionOffRepeatCounterTotal;
            inspectionOffLabelCounterTotal = from.inspectionOffLabelCounterTotal;
            Array.Copy(from.inspectionOffLabelCounterOfLane, inspectionOffLabelCounterOfLane, inspectionOffLabelCounterOfLane.Length);
            MeasurementDefectCounter = from.MeasurementDefectCounter;

            Array.Copy(from.rollDefectMatrix, rollDefectMatrix, rollDefectMatrix.Length);
            Array.Copy(from.labelCounterOfLane, labelCounterOfLane, labelCounterOfLane.Length);
            Array.Copy(from.defectiveLabelCounterOfLane, defectiveLabelCounterOfLane, defectiveLabelCounterOfLane.Length);

            // Zone arrays are copied one by one: sharing them would let a Clear of the source
            // wipe the copy.
            if (measurementDefects != null)
                for (int i = 0; i < measurementDefects.Length; i++)
                    Array.Copy(from.measurementDefects[i], measurementDefects[i], maxNumberOfMeasurementZonesPerRepeat);

            Array.Copy(from.imageDefects, imageDefects, imageDefects.Length);
            Array.Copy(from.imageInspectionOff, imageInspectionOff, imageInspectionOff.Length);
        }

        /// <summary>
        /// The lanes the history holds room for.
        /// </summary>
        public int MaxNumberOfLanes
        {
            // Fixed at construction by maxNumberOfLanes.
            get { return labelCounterOfLane.Length; }
        }

        public int GetLabelCounterOfLane(int laneID)
        {
            return labelCounterOfLane[laneID];
        }

        public int GetDefectiveLabelCounterOfLane(int laneID, bool countInspectionOffAsBad = false)
        {
            // With the flag, the lane's inspection-off labels count as defective: 5 defects and 12
            // off labels give 17.
            return defectiveLabelCounterOfLane[laneID] + (countInspectionOffAsBad ? inspectionOffLabelCounterOfLane[laneID] : 0);
        }

        public int GetGoodLabelCounterOfLane(int laneID, bool countInspectionOffAsBad)
        {
            // Example: 100 labels minus 17 gives 83 good.
            return labelCounterOfLane[laneID] - GetDefectiveLabelCounterOfLane(laneID, countInspectionOffAsBad);
        }

        public int GetDefectiveLabelCounterTotal(bool countInspectionOffAsBad)
        {
            // The total adds only the inspection-off labels counted by
            // IncrementRepeatAndLabelCounters, not the per-lane ones added in SetResults.
            return DefectiveLabelCounterTotal + (countInspectionOffAsBad ? inspectionOffLabelCounterTotal : 0);
        }

        public int GetGoodLabelCounterTotal(bool countInspectionOffAsBad)
        {
            return LabelCounterTotal - GetDefectiveLabelCounterTotal(countInspectionOffAsBad);
        }

        public int GetDefectiveRepeatCounterTotal(bool countInspectionOffAsBad)
        {
            // Adds the repeats that ran with inspection off, as counted by
            // IncrementRepeatAndLabelCounters.
            return DefectiveRepeatCounterTotal + (countInspectionOffAsBad ? inspectionOffRepeatCounterTotal : 0);
        }

        public int GetGoodRepeatCounterTotal(bool countInspectionOffAsBad)
        {
            return RepeatCounterTotal - GetDefectiveRepeatCounterTotal(countInspectionOffAsBad);
        }

        /// <summary>
        /// Collects maximal runs of one state in a lane's column, scanning up to LabelLineCounter
        /// or the matrix rows, whichever is smaller. For Defect, the lines NoDefect, Defect,
        /// Defect, NoDefect, Defect give runs 1..2 and 4..4. With no label lines the array is
        /// empty.
        /// </summary>
        public TubeRollHistory.nqRollInterval[] GetRollDefectIntervals(TubeRollHistory.nqRollDefectTypes rollDefectType, int laneID)
        {
            System.Collections.Generic.List<TubeRollHistory.nqRollInterval> rollDefectIntervals = new System.Collections.Generic.List<TubeRollHistory.nqRollInterval>();
            int labelLine = 0;
            while (labelLine < LabelLineCounter && labelLine < rollDefectMatrix.GetLength(0))
            {
                if (rollDefectMatrix[labelLine, laneID] == rollDefectType)
                {
                    TubeRollHistory.nqRollInterval rollElement = new TubeRollHistory.nqRollInterval();
                    rollElement.Start = labelLine;
                    do
                    {
                        labelLine++;
                    } while ((labelLine < LabelLineCounter) && (labelLine < rollDefectMatrix.GetLength(0)) && rollDefectMatrix[labelLine, laneID] == rollDefectType);
                    // The inner loop stops on the first line outside the run, so Stop is the line
                    // before it.
                    rollElement.Stop = labelLine - 1;
                    rollDefectIntervals.Add(rollElement);
                }
                else
                {
                    labelLine++;
                }
            }
            return rollDefectIntervals.ToArray();
        }

        public TubeRollHistory.nqRollInterval[] GetLaneDisabledIntervals(int laneID)
        {
            // Lane 2 tests bit 0x4 of each line's inspection-off mask.
            uint laneMask = 1u << laneID;
            System.Collections.Generic.List<TubeRollHistory.nqRollInterval> laneDisabledIntervals = new System.Collections.Generic.List<TubeRollHistory.nqRollInterval>();
            int labelLine = 0;
            // Only lines reached so far that also lie within the array are scanned.
            int maxNumberOfLabelLines = LabelLineCounter;
            int length = imageInspectionOff.GetLength(0);
            if (maxNumberOfLabelLines > length)
                maxNumberOfLabelLines = length;
            while (labelLine < maxNumberOfLabelLines)
            {
                if ((imageInspectionOff[labelLine] & laneMask) != 0)
                {
                    TubeRollHistory.nqRollInterval rollElement = new TubeRollHistory.nqRollInterval();
                    rollElement.Start = labelLine;
                    do
                    {
                        labelLine++;
                    } while ((labelLine < maxNumberOfLabelLines) && (imageInspectionOff[labelLine] & laneMask) != 0);
                    rollElement.Stop = labelLine - 1;
                    laneDisabledIntervals.Add(rollElement);
                }
                else
                {
                    labelLine++;
                }
            }
            return laneDisabledIntervals.ToArray();
        }

        /// <summary>
        /// Finds runs of lines whose GlobalInspectionOn bit is clear: lines written with inspection
        /// disabled, or never written by SetResults.
        /// </summary>
        public TubeRollHistory.nqRollInterval[] GetInspectionDisabledIntervals()
        {
            uint globalInspectionMask = GlobalInspectionOn;
            System.Collections.Generic.List<TubeRollHistory.nqRollInterval> inspectionDisabledIntervals = new System.Collections.Generic.List<TubeRollHistory.nqRollInterval>();
            int labelLine = 0;
            int maxNumberOfLabelLines = LabelLineCounter;
            int length = imageInspectionOff.GetLength(0);
            if (maxNumberOfLabelLines > length)
                maxNumberOfLabelLines = length;
            while (labelLine < maxNumberOfLabelLines)
            {
                if ((imageInspectionOff[labelLine] & globalInspectionMask) == 0)
                {
                    TubeRollHistory.nqRollInterval rollElement = new TubeRollHistory.nqRollInterval();
                    rollElement.Start = labelLine;
                    do
                    {
                        labelLine++;
                    } while ((labelLine < maxNumberOfLabelLines) && (imageInspectionOff[labelLine] & globalInspectionMask) == 0);
                    rollElement.Stop = labelLine - 1;
                    inspectionDisabledIntervals.Add(rollElement);
                }
                else
                {
                    labelLine++;
                }
            }
            return inspectionDisabledIntervals.ToArray();
        }

        /// <summary>
        /// The whole history for a remote reader, read by position: the counters, per lane the
        /// label, defective and inspection-off counts, per stored label line the image defect
        /// mask, the inspection-off mask and the lane states, then the measurement zones of each
        /// repeat so far.
        /// </summary>
        public System.IO.Stream GetRemoteStreamOfAllData()
        {
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(memoryStream);
            // The field order is the format, so a reader must take the same values in the same
            // order; BinaryWriter writes each int as 4 bytes, little-endian.
            bw.Write(RepeatCounterTotal);
            bw.Write(DefectiveRepeatCounterTotal);
            bw.Write(inspectionOffRepeatCounterTotal);
            bw.Write(LabelLineCounter);
            bw.Write(LabelCounterTotal);
            bw.Write(DefectiveLabelCounterTotal);
            bw.Write(inspectionOffLabelCounterTotal);
            int lanes = labelCounterOfLane.Length;
            bw.Write(lanes);
            for (int lane = 0; lane < lanes; lane++)
            {
                bw.Write(labelCounterOfLane[lane]);
                bw.Write(defectiveLabelCounterOfLane[lane]);
                bw.Write(inspectionOffLabelCounterOfLane[lane]);
            }
            // Only lines both reached and stored are written, so a reader uses this count rather
            // than LabelLineCounter.
            int labelLines = Math.Min(LabelLineCounter, rollDefectMatrix.GetLength(0));
            bw.Write(labelLines);
            for (int labelLine = 0; labelLine < labelLines; labelLine++)
            {
                // Per line: the two masks as uints, then one int per lane with the enum value,
                // from InspectionDisabled as 0 to Defect as 4.
                bw.Write(imageDefects[labelLine]);
                bw.Write(imageInspectionOff[labelLine]);
                for (int lane = 0; lane < lanes; lane++)
                    bw.Write((int)rollDefectMatrix[labelLine, lane]);
            }
            // RepeatCounterTotal + 1 includes the repeat now in progress. With no measurement
            // buffer the count is 0, but the zones count still follows.
            int repeats = measurementDefects == null ? 0 : Math.Min(RepeatCounterTotal + 1, measurementDefects.Length);
            bw.Write(repeats);
            bw.Write(maxNumberOfMeasurementZonesPerRepeat);
            for (int repeat = 0; repeat < repeats; repeat++)
                foreach (TubeRollHistory.nqRollMeasurementDefect zone in measurementDefects[repeat])
                {
                    // Each zone takes 12 bytes: an 8-byte double, then a 4-byte int.
                    bw.Write(zone.Result);
                    bw.Write(zone.ErrorCode);
                }
            // The writer is flushed but not disposed, because disposing it would close the
            // MemoryStream being returned. The position goes back to 0 so reading starts at the
            // head.
            bw.Flush();
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}

/*
 * Builds and walks an ordered list of workflow signals for the rewinder, one for each defect, for
 * each repeat of a lane waste range and for each outer edge of a user waste zone. PopulateQueue
 * converts camera and workflow distances in lines into repeat numbers and enqueues entries through
 * EnqueueWorkflowSignal. It then sorts them and places a read cursor past the current sync
 * position. Callers read with Peek, Next and MoveNext, and the hidden Count reports only the
 * entries still ahead of the cursor. AdaptNewSyncPosition shifts all entries by the offset of a
 * new sync, and MarkDefectAsSkipped flags an entry ahead of the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeSystem.Objects;

namespace TubeSystem.Workflow
{
    public class nqWorkflowSignalQueue : List<nqWorkflowSignalRepeat>
    {
        /// <summary>
        /// Index of the next unread entry, from 0 to base.Count; base.Count means nothing is left.
        /// </summary>
        private int position = 0;

        /// <summary>
        /// Declared with new, so code holding this object as a List sees the base Count and Clear
        /// instead.
        /// </summary>
        public new int Count => base.Count - position;

        public nqWorkflowSignalQueue()
        {
        }

        public nqWorkflowSignalQueue(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Empties the list and starts reading from its beginning again.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            position = 0;
        }

        public void MoveNext()
        {
            // Stops at base.Count, so calling it on an empty or exhausted queue does nothing.
            if (position < base.Count)
            {
                position++;
            }
        }

        /// <summary>
        /// Gibt den nächsten Wert in der aktuellen Liste zurück. Ist der Rückgabe Wert null hat 
        /// das System das Ende der Liste erreicht
        /// </summary>
        public nqWorkflowSignalRepeat Next()
        {
            // Moves past the current entry and returns the next one; past the last entry null is
            // returned.
            if (position + 1 < base.Count)
            {
                return base[++position];
            }

            MoveNext();
            return null;
        }

        public nqWorkflowSignalRepeat Peek()
        {
            if (position < base.Count)
            {
                return base[position];
            }

            return null;
        }

        public void AdaptNewSyncPosition(RewinderSyncInfo syncInfo, bool isDefectQueue)
        {
            position = base.Count;
            for (int i = 0; i < base.Count; i++)
            {
                // The cast truncates the offset toward zero for this long field, while the double
                // fields below take it whole: an offset of 2.7 adds 2 here and 2.7 to the others.
                base[i].DistanceSignalToTargetRepeatAtSyncTime += (long)syncInfo.RepeatOffset;
                base[i].EnqueueStopSignalOnRepeatNumber += syncInfo.RepeatOffset;
                base[i].EnqueueDefectSignalOnRepeatNumber += syncInfo.RepeatOffset;
                base[i].StopTargetRepeat += syncInfo.RepeatOffset;
                base[i].DefectTargetRepeat += syncInfo.RepeatOffset;
                base[i].DefectPosition += syncInfo.RepeatOffset;
            }

            // The defect queue repositions on the repeat where the synced defect reaches its
            // target, and other queues on the TubeScan repeat index.
            SetCurrentPosition(isDefectQueue ? syncInfo.SyncDefectTargetRepeat : syncInfo.TubeScanRepeatIndex );
        }

        public void PopulateQueue(double currentAvgRepeatHeight_lines, long currentCameraLine, int repeatCounterTotal, long processedLines, long currentCameraToTarget_lines, long currentDefectToCamera_lines, long workflowToTarget_lines, long workflowToWaste_lines, long cameraToWaste_lines, DefectsData defectsData, int activeLanes, RewinderSyncInfo syncInfo, bool isDefectQueue)
        {
            double currentFinalStopTargetRepeat = repeatCounterTotal + ((currentCameraLine - processedLines) + currentCameraToTarget_lines) / currentAvgRepeatHeight_lines;
            double currentDefectTargetRepeat = repeatCounterTotal + ((currentCameraLine - processedLines) + currentDefectToCamera_lines) / currentAvgRepeatHeight_lines;

            // Distances are rounded up to whole repeats: workflow-to-target 4200 gives 5, and 4200
            // - 3000 + 1000 gives 3. So the stop offset is 10 - 5 = 5 and the defect offset 10 - 3
            // = 7.
            long currentWorkflowToTarget_rol = (long)Math.Ceiling((workflowToTarget_lines) / currentAvgRepeatHeight_lines);
            long currentWorkflowForUwzToTarget_rol = (long)Math.Ceiling((workflowToTarget_lines - currentCameraToTarget_lines + currentDefectToCamera_lines) / currentAvgRepeatHeight_lines);
            double enqueueRepeatStopSignalOffset = repeatCounterTotal - currentWorkflowToTarget_rol;
            double enqueueRepeatDefectSignalOffset = repeatCounterTotal - currentWorkflowForUwzToTarget_rol;

            // With workflow-to-waste 2500 and camera-to-waste 4500 this gives 3 and ceil(1.5) = 2,
            // so zone edges use the offset 10 - 3 + 2 = 9 instead of the stop offset.
            long currentWorkflowToWaste_rol = (long)Math.Ceiling(workflowToWaste_lines / currentAvgRepeatHeight_lines);
            long currentCameraToWaste_rol = (long)Math.Ceiling((cameraToWaste_lines - currentCameraToTarget_lines ) / currentAvgRepeatHeight_lines);
            double enqueueRepeatUwzOffset = repeatCounterTotal - currentWorkflowToWaste_rol + currentCameraToWaste_rol;

            // The hidden Clear, which also resets the cursor.
            Clear();            
            for (int lane = 0; lane < activeLanes; lane++)
            {
                // Disabled lanes contribute neither defects nor lane waste; user waste zones are
                // checked after the loop with IsIgnorable instead.
                if (defectsData.Workflow.UserLaneState[lane].HasFlag(nqLaneState.lsUserDisabled) == false)
                {
                    foreach (var error in defectsData.Defects[lane])
                    {
                        // The cast drops any fraction of the defect position; a defect at repeat
                        // 12 gives a distance of 2.
                        long distanceSignalToCurrentRepeat = (long)error.DefectPosition - repeatCounterTotal;
                        if (this.Any(p => p.DistanceSignalToTargetRepeatAtSyncTime == distanceSignalToCurrentRepeat && p.TargetPosition_lines == currentCameraToTarget_lines))
                            // Fehler soll nur 1 x - auch wenn es auf mehreren Bahnen Fehler an der selben Position gibt - beim Überfahren laut ausgelöst werden
                            continue;

                        if (defectsData.Workflow.AcceptedDefects[lane].FirstOrDefault(item => item.DefectPosition == error.DefectPosition) != null)
                            // akzeptierter Fehler soll nicht das Signal zum entfernen laut auslösen
                            continue;

                        // Zone bounds are inclusive on both repeats and lanes, so a defect on a
                        // zone's first or last repeat is covered too.
                        if (defectsData.Workflow.UserWasteZoneCollection.FirstOrDefault(item => item.Start <= error.DefectPosition && item.Stop >= error.DefectPosition && item.LaneStart <= lane && item.LaneStop >= lane) != null)
                            continue;
                        if (defectsData.LaneWaste[lane].FirstOrDefault(item => item.Start <= error.DefectPosition && item.Stop >= error.DefectPosition) != null)
                            continue;

                        // For the defect at repeat 12 this stores a stop target of 15.5, a defect
                        // target of 13.5 and enqueue repeats of 7 and 9.
                        EnqueueWorkflowSignal(error.DefectPosition, distanceSignalToCurrentRepeat, currentFinalStopTargetRepeat, currentDefectTargetRepeat, enqueueRepeatStopSignalOffset, enqueueRepeatDefectSignalOffset, currentCameraToTarget_lines);
                    }
                    foreach (var laneWaste in defectsData.LaneWaste[lane])
                    {
                        // Both bounds are truncated to whole repeats and are inclusive, so a range
                        // from 4 to 6 can add three signals with DefectPosition 4, 5 and 6.
                        int start = (int)laneWaste.Start;
                        int stop = (int)laneWaste.Stop;

                        for (int repeatNumber = start; repeatNumber <= stop; repeatNumber++)
                        {
                            long distanceSignalToCurrentRepeat = repeatNumber - repeatCounterTotal;
                            if (this.Any(p => p.DistanceSignalToTargetRepeatAtSyncTime == distanceSignalToCurrentRepeat && p.TargetPosition_lines == currentCameraToTarget_lines))
                                // Fehler soll nur 1 x - auch wenn es auf mehreren Bahnen Fehler an der selben Position gibt - beim Überfahren laut ausgelöst werden
                                continue;
                            if (defectsData.Workflow.UserWasteZoneCollection.FirstOrDefault(item => item.Start <= repeatNumber && item.Stop >= repeatNumber && item.LaneStart <= lane && item.LaneStop >= lane) != null)
                                continue;

                            EnqueueWorkflowSignal(repeatNumber, distanceSignalToCurrentRepeat, currentFinalStopTargetRepeat, currentDefectTargetRepeat, enqueueRepeatStopSignalOffset, enqueueRepeatDefectSignalOffset, currentCameraToTarget_lines);
                        }
                    }
                }
            }

            foreach (var userWasteZone in defectsData.Workflow.UserWasteZoneCollection)
            {
                if (userWasteZone.IsIgnorable(defectsData.Workflow.UserLaneState))
                    continue;
                // Unlike defects, zone edges are not checked against existing entries and are
                // positioned at cameraToWaste_lines.
                long distanceSignalToCurrentRepeat = (long)userWasteZone.Start - repeatCounterTotal;
                // Containment is inclusive, so for two zones with the same start, each holds the
                // other's start and neither start signal is queued.
                if (defectsData.Workflow.UserWasteZoneCollection.Any(userWasteZone2 => userWasteZone2.IsIgnorable(defectsData.Workflow.UserLaneState) == false &&
                                        userWasteZone.Start >= userWasteZone2.Start && userWasteZone.Start <= userWasteZone2.Stop &&
                                        userWasteZone != userWasteZone2) == false)
                    // Interne Uwz sollten nicht Signale auslösen, sondern nur die äußersten Uwz´s
                    EnqueueWorkflowSignal(userWasteZone.Start, distanceSignalToCurrentRepeat, currentFinalStopTargetRepeat, currentDefectTargetRepeat, enqueueRepeatUwzOffset, enqueueRepeatDefectSignalOffset, cameraToWaste_lines);

                distanceSignalToCurrentRepeat = (long)userWasteZone.Stop - repeatCounterTotal;
                if (defectsData.Workflow.UserWasteZoneCollection.Any(userWasteZone2 => userWasteZone2.IsIgnorable(defectsData.Workflow.UserLaneState) == false &&
                                       userWasteZone.Stop >= userWasteZone2.Start && userWasteZone.Stop <= userWasteZone2.Stop &&
                                       userWasteZone != userWasteZone2) == false)
                    // Interne Uwz sollten nicht Signale auslösen, sondern nur die äußersten Uwz´s
                    EnqueueWorkflowSignal(userWasteZone.Stop, distanceSignalToCurrentRepeat, currentFinalStopTargetRepeat, currentDefectTargetRepeat, enqueueRepeatUwzOffset, enqueueRepeatDefectSignalOffset, cameraToWaste_lines);
            }

            // Orders by enqueue repeat number, which SetCurrentPosition and Peek rely on; as in
            // AdaptNewSyncPosition, no entry past the sync position leaves the queue empty.
            Sort(delegate (nqWorkflowSignalRepeat x, nqWorkflowSignalRepeat y) { return x.CompareTo(y); });
            position = base.Count;
            SetCurrentPosition(isDefectQueue ? syncInfo.SyncDefectTargetRepeat : syncInfo.TubeScanRepeatIndex);
        }

        /// <summary>
        /// Every repeat value is the offset computed in PopulateQueue plus the entry's distance
        /// from the current repeat counter.
        /// </summary>
        public void EnqueueWorkflowSignal(double defectPosition, long distanceSignalToCurrentRepeat, double currentFinalStopTargetRepeat, double currentDefectTargetRepeat, double enqueueRepeatStopSignalOffset, double enqueueRepeatDefectSignalOffset, long positioningOffset_lines)
        {
            Add(new nqWorkflowSignalRepeat()
            {
                DefectPosition = defectPosition,
                DistanceSignalToTargetRepeatAtSyncTime = distanceSignalToCurrentRepeat,
                StopTargetRepeat = currentFinalStopTargetRepeat + distanceSignalToCurrentRepeat,
                DefectTargetRepeat = currentDefectTargetRepeat + distanceSignalToCurrentRepeat,
                EnqueueStopSignalOnRepeatNumber = enqueueRepeatStopSignalOffset + distanceSignalToCurrentRepeat,
                EnqueueDefectSignalOnRepeatNumber = enqueueRepeatDefectSignalOffset + distanceSignalToCurrentRepeat,
                TargetPosition_lines = positioningOffset_lines
            });
        }

        /// <summary>
        /// Takes the first index whose DefectPosition exceeds the given position, and leaves the
        /// cursor unchanged if none does.
        /// </summary>
        private void SetCurrentPosition(double currentPosition)
        {
            for (int i = 0; i < base.Count; i++)
            {
                if (base[i].DefectPosition > currentPosition)
                {
                    position = i;
                    break;
                }
            }
        }

        public bool MarkDefectAsSkipped(double defectPosition, double threshold)
        {
            nqWorkflowSignalRepeat defectSignal = Peek();

            bool result = false;
            if (defectSignal != null)
            {
                // Searches only when the entry at the cursor lies at or before the requested
                // position; otherwise, or on an empty queue, nothing is marked and false is
                // returned.
                result = defectSignal.DefectPosition <= defectPosition && SeekAndSkip(defectPosition, threshold);
            }

            return result;
        }

        private bool SeekAndSkip(double defectPosition, double threshold)
        {
            nqWorkflowSignalRepeat defect = null;
            // Entries before the cursor are not searched, and a match needs exact double equality
            // with the stored DefectPosition; only the first match is used.
            for (int i = position; i < base.Count; i++)
            {
                if (base[i].DefectPosition == defectPosition)
                {
                    defect = base[i];

                    break;
                }
            }

            if (defect != null)
            {
                return defect.Skip(threshold);
            }

            return false;
        }
    }
}

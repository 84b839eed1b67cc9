/*
 * Computes net counters for a web from defect data. User waste zones are first split into
 * single-lane zones and merged where they join. For each zone the defects and waste labels inside
 * it are counted, and each per-zone count is added both to the web-wide fields of the base type
 * and to the matching entry of Lanes. After all zones, accepted defects outside every zone are
 * counted, and each web total is checked against the sum over the active lanes, throwing
 * InvalidOperationException on any mismatch. The object is also written to and read from a binary
 * stream with an optional roll ticket and lane block, and reading raises
 * EvtWebNetCountersSupportChangedFromClient.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects;
using TubeInterop;

using TubeStorage.Binary;

using System.IO;
using System.Diagnostics;

namespace TubeSystem.Workflow.NetCounters
{
     [Serializable]
    public class WebNetCountersSupport : LaneNetCountersSupport
    {
        /// <summary>
        /// Tolerance applied to zone edges when testing defect and waste positions, so a position
        /// exactly on a zone boundary still counts as inside.
        /// </summary>
        private const double epsilon = 0.01;
        public RollTicket rollDescription;

        /// <summary>
        /// Fixed at 32 entries, one per bit of the UInt32 ActiveLanesState; entries at or past
        /// NumberOfActivelanes are not written by BinaryWrite.
        /// </summary>
        public LaneNetCountersSupport[] Lanes = new LaneNetCountersSupport[]
        {
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),
            new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport(),new LaneNetCountersSupport()
        };
        private int numberOfActivelanes = 0;
        private bool hasLaneInformations = false;
        /// <summary>
        /// When false, BinaryWrite omits the roll ticket even if one is set.
        /// </summary>
        private bool transmittRollDescription = true;
        /// <summary>
        /// Bit k set means lane k is active; IsLaneActive consults it only when hasLaneInformations
        /// is true.
        /// </summary>
        private uint activeLanesState = 0;

        /// <summary>
        /// Process-wide shared instance, created once at type initialization.
        /// </summary>
        public static WebNetCountersSupport CommunicationInstance { get; } = new WebNetCountersSupport();
        public event WebNetCountersSupportChangetFromClientDlg EvtWebNetCountersSupportChangedFromClient;

        public WebNetCountersSupport()
            : base()
        {
            rollDescription = new RollTicket();
        }

        /// <summary>
        /// A null description leaves rollDescription null, unlike the parameterless constructor.
        /// BinaryWrite then sends no ticket, and BinaryRead creates one if a ticket arrives.
        /// </summary>
        public WebNetCountersSupport(RollTicket description)
            : base()
        {
            if (description != null)
            {
                this.rollDescription = description.Clone();
            }
        }

        public void SetRollDescription(string aProductName, int aRollNumber, Guid id, Boolean aActivateTramsmission = true)
        {
            this.rollDescription = new RollTicket(aProductName, aRollNumber, id);
            this.TransmittRollDescription = aActivateTramsmission;
        }

        /// <summary>
        /// Stores the given ticket itself, not a clone, so later changes to the caller's ticket
        /// show up here.
        /// </summary>
        public void SetRollDescription(RollTicket ticket, Boolean aActivateTramsmission = true)
        {
            this.rollDescription = ticket;
            this.TransmittRollDescription = aActivateTramsmission;
        }

        /// <summary>
        /// Clears the base counters and then every one of the 32 lanes, not just the active ones.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            foreach (LaneNetCountersSupport lane in Lanes)
            {
                lane.Clear();
            }
        }

        /// <summary>
        /// With a destination typed only as LaneNetCountersSupport this copies just the base
        /// fields; lanes, ticket and lane state go through the WebNetCountersSupport overload.
        /// </summary>
        public override void CopyTo(LaneNetCountersSupport dest)
        {
            base.CopyTo(dest);
        }

        public void CopyTo(WebNetCountersSupport dest)
        {
            base.CopyTo(dest);
            dest.numberOfActivelanes = this.numberOfActivelanes;
            dest.hasLaneInformations = this.hasLaneInformations;
            dest.transmittRollDescription = this.transmittRollDescription;
            dest.activeLanesState = this.activeLanesState;
            // A null source ticket leaves the destination's ticket as it was rather than clearing
            // it.
            if (this.rollDescription != null)
            {
                dest.rollDescription = (RollTicket)this.rollDescription.Clone();
            }
            // Copies all 32 lanes regardless of how many are active.
            for (Int32 k = 0; k < Lanes.Length; k++)
            {
                Lanes[k].CopyTo(dest.Lanes[k]);
            }
        }

        public Int32 NumberOfActivelanes
        {
            get { return numberOfActivelanes; }
            set { numberOfActivelanes = value; }
        }

        public Boolean HasLaneInformations
        {
            get { return hasLaneInformations; }
            set { hasLaneInformations = value; }
        }

        /// <summary>
        /// Without lane information every lane counts as active. With it, lane 3 and a state of 5
        /// (bits 0 and 2) test 5 &amp; 8 = 0, so lane 3 is inactive.
        /// </summary>
        public Boolean IsLaneActive(Int32 lane)
        {
            Boolean isLaneActive = (ActiveLanesState & (1 << lane)) != 0;
            return HasLaneInformations ? isLaneActive : true;
        }

        public Boolean TransmittRollDescription
        {
            get { return transmittRollDescription; }
            set { transmittRollDescription = value; }
        }

        public UInt32 ActiveLanesState
        {
            get { return activeLanesState; }
            set { activeLanesState = value; }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from builds that
        /// do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public void TestSetup()
        {            
            this.notAcceptedSingleDefectsInsideUwzCount = 3;
            this.acceptedSingleDefectsInsideUwzCount = 5;
            this.zonesSpaceInLabels = 10;
            this.acceptedSingleDefectsOutsideUwzCount = 15;
        }

        // Some numbers to distinguish the different transmissions
        [Conditional("DEBUG")]
        public void OnlineTestSetup()
        {
            this.notAcceptedSingleDefectsInsideUwzCount = 33;
            this.acceptedSingleDefectsInsideUwzCount = 55;
            this.zonesSpaceInLabels = 100;
            this.acceptedSingleDefectsOutsideUwzCount = 155;

            hasLaneInformations = true;
            transmittRollDescription = true;
            numberOfActivelanes = 3;

            Lanes[0].notAcceptedSingleDefectsInsideUwzCount = 3300;
            Lanes[0].acceptedSingleDefectsInsideUwzCount = 5500;
            Lanes[0].zonesSpaceInLabels = 10000;
            Lanes[0].acceptedSingleDefectsOutsideUwzCount = 15500;

            Lanes[1].notAcceptedSingleDefectsInsideUwzCount = 3301;
            Lanes[1].acceptedSingleDefectsInsideUwzCount = 5501;
            Lanes[1].zonesSpaceInLabels = 10001;
            Lanes[1].acceptedSingleDefectsOutsideUwzCount = 15501;

            Lanes[2].notAcceptedSingleDefectsInsideUwzCount = 3302;
            Lanes[2].acceptedSingleDefectsInsideUwzCount = 5502;
            Lanes[2].zonesSpaceInLabels = 10002;
            Lanes[2].acceptedSingleDefectsOutsideUwzCount = 15502;

            // Sets bits 0, 1, 3 and 8, giving a mask of 267.
            activeLanesState = (1 << 0) | 1 << 1 | 1 << 3 | 1 << 8;
        }

        /// <summary>
        /// Returns a new list in which every zone covers exactly one lane and has IsWebZone false;
        /// the input list is not modified. Later counting relies on LaneStart being equal to
        /// LaneStop in each returned zone.
        /// </summary>
        private nqListUserWasteZone SplitAndJoinZones(nqListUserWasteZone aUserWasteZoneCollection, int activeLanes)
        {
            nqListUserWasteZone result = new nqListUserWasteZone();

            // CO has zones for webWiss and laneWiss
            //Here we split zones into single lane zones for easier processing.
            foreach (nqUserWasteZone item in aUserWasteZoneCollection)
            {
                // A null entry ends the list, and entries after it are ignored.
                if (item == null)
                {
                    break;
                }
                int start = item.IsWebZone ? 0 : item.LaneStart;
                // A web zone is copied to each lane from 0 to activeLanes - 1. With 3 active
                // lanes, one web zone becomes three lane zones with the same Start and Stop.
                int stop = item.IsWebZone ? (activeLanes - 1) : item.LaneStop;
                for (int k = start; k <= stop; k++)
                {
                    result.Add(new nqUserWasteZone { Start = item.Start, Stop = item.Stop, IsWebZone = false, LaneStart = k, LaneStop = k });
                }
            }

            //Here we join zones to a reduced number of zones.
            bool again = false;
            // Repeats full passes until one pass finds nothing to merge. Each merge changes
            // result, so the foreach is left with break and a new pass starts from the first zone.
            while (again == false)
            {
                again = true;
                foreach (nqUserWasteZone uwz in result)
                {
                    List<nqWasteStartStop> foundZones = DefectWorkflowData.CheckWasteZoneUnion(result, uwz.IsWebZone, uwz.Start, uwz.Stop, uwz.LaneStart, uwz.LaneStop);
                    // Merging happens only when the union check finds something other than this
                    // zone alone. An empty found list passes this test but is skipped by the Count
                    // check below.
                    if (foundZones != null && (foundZones.Count != 1 || foundZones[0] != uwz))
                    {
                        if (foundZones != null && foundZones.Count > 0)
                        {
                            double start = uwz.Start;
                            double stop = uwz.Stop;
                            // UnionWasteZone receives start and stop by reference. After the zone
                            // is removed, the resulting range is handed to ReplaceUserWasteZones
                            // together with the found zones.
                            DefectWorkflowData.UnionWasteZone(ref start, ref stop, foundZones);
                            DefectWorkflowData.RemoveUserWasteZone(result, uwz);
                            DefectWorkflowData.ReplaceUserWasteZones(result, uwz.IsWebZone, start, stop, foundZones, uwz.LaneStart, uwz.LaneStop);
                            again = false;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the lane mask from the user lane states, so NumberOfActivelanes must be set first
        /// and aUserLaneState needs at least that many entries. With 3 lanes and only lane 1
        /// user-disabled, bits 0 and 2 are set, giving 5. Bits from NumberOfActivelanes upward are
        /// always 0.
        /// </summary>
        public void SetActiveLaneState(nqLaneState[] aUserLaneState)
        {
            UInt32 states = 0;
            UInt32 bitMask = 1;
            for (int k = 0; k < NumberOfActivelanes; k++)
            {
                states |= aUserLaneState[k].HasFlag(nqLaneState.lsUserDisabled) ? 0 : bitMask;
                bitMask <<= 1;
            }
            ActiveLanesState = states;
        }

        /// <summary>
        /// Counts not accepted defects lying strictly inside the zone widened by epsilon on both
        /// sides, adds each lane's count to that lane's counter and returns the zone total. For a
        /// zone from 10 to 20 the open interval is 9.99 to 20.01, so a defect at exactly 10 is
        /// counted.
        /// </summary>
        private long countNotAcceptedSingleDefectsInUserWasteZone(nqListLaneError[] aDefects, nqUserWasteZone wasteZone, int activeLanes)
        {
            long retVal = 0;
            double start = wasteZone.Start - epsilon;
            double stop = wasteZone.Stop + epsilon;
            int startIdx = wasteZone.IsWebZone ? 0 : wasteZone.LaneStart;
            int stopIdx = wasteZone.IsWebZone ? activeLanes - 1 : wasteZone.LaneStop;
            for (int lane = startIdx; lane <= stopIdx; lane++)
            {
                nqListLaneError laneDefects = aDefects[lane];
                long laneSum = 0;
                // Each lane list ends at its first null entry.
                foreach (LaneError defect in laneDefects)
                {
                    if (defect == null)
                    {
                        break;
                    }
                    if (defect.DefectPosition > start && defect.DefectPosition < stop)
                    {
                        laneSum++;
                    }
                }
                retVal += laneSum;
                this.Lanes[lane].notAcceptedSingleDefectsInsideUwzCount += laneSum;
            }
            return retVal;
        }

        /// <summary>
        /// Counts waste labels in the zone that carry no defect. For each lane it takes the overlap
        /// of each waste interval with the widened zone and converts it to a label count. It then
        /// subtracts the not accepted defects and after them the accepted defects found in that
        /// overlap. Either defect list may be null and is then skipped; the waste list may not be
        /// null.
        /// </summary>
        private long countNotAcceptedOverflowDefectsInUserWasteZone(nqListLaneWaste[] aWasteList, nqUserWasteZone wasteZone, nqListLaneError[] aNaccDefects, nqListLaneError[] aAccDefects, int activeLanes)
        {
            long retVal = 0;
            double start = wasteZone.Start - epsilon;
            double stop = wasteZone.Stop + epsilon;
            int startIdx = wasteZone.IsWebZone ? 0 : wasteZone.LaneStart;
            int stopIdx = wasteZone.IsWebZone ? activeLanes - 1 : wasteZone.LaneStop;
            for (int lane = startIdx; lane <= stopIdx; lane++)
            {
                nqListLaneWaste wasteZones = aWasteList[lane];
                nqListLaneError badDefects = aNaccDefects != null ? aNaccDefects[lane] : null;
                nqListLaneError goodDefects = aAccDefects != null ? aAccDefects[lane] : null;
                long laneSum = 0;
                foreach (nqWasteStartStop waste in wasteZones)
                {
                    if (waste == null)
                    {
                        break;
                    }

                    // Stops at the first waste interval that starts at or after the zone end, so
                    // intervals after it in the list are never looked at; the list has to be
                    // ordered by Start.
                    if (waste.Start >= stop)
                    {
                        break;
                    }

                    //Proof that the intersection of both regions is non zero was already done. 
                    //We can simply calculate all the definif waste labels.
                    //However, if there would be defects in this region, we have to substract them.
                    double joinLeft = Math.Max(waste.Start, start);
                    double joinRight = Math.Min(waste.Stop, stop);

                    // The overlap is counted inclusively, rounded away from zero and never below
                    // 0. Waste from 5 to 12 against the zone from 10 to 20 gives 12 - 9.99 + 1 =
                    // 3.01, so 3 labels.
                    Int64 ZoneLabelsWithoutDefects = (Int64)Math.Round(Math.Max(0, joinRight - joinLeft + 1), MidpointRounding.AwayFromZero);
                    if (ZoneLabelsWithoutDefects > 0)
                    {
                        if (badDefects != null)
                        {
                            // Unlike the single-defect counts, these bounds are inclusive, and
                            // only entries before the first null are taken.
                            Int64 iBadCount = badDefects.TakeWhile(p => p != null).Where(p => (p.DefectPosition >= joinLeft) && (p.DefectPosition <= joinRight)).LongCount();
                            // More defects than labels in one overlap means the input is
                            // inconsistent, so the whole calculation is aborted.
                            if (iBadCount > ZoneLabelsWithoutDefects)
                            {
                                String message = string.Format("Postcondition failed for not accepted list: it is impossible to have {0} single defects on same region with length of {1}!", iBadCount, ZoneLabelsWithoutDefects);
                                throw new InvalidOperationException(string.Format(message));
                            }
                            ZoneLabelsWithoutDefects -= iBadCount;
                        }

                        if (ZoneLabelsWithoutDefects > 0)
                        {
                            if (goodDefects != null)
                            {
                                // Checked against what is left after the not accepted defects, so
                                // both lists together may not exceed the overlap.
                                Int64 iGoodCount = goodDefects.TakeWhile(p => p != null).Where(p => (p.DefectPosition >= joinLeft) && (p.DefectPosition <= joinRight)).LongCount();
                                if (iGoodCount > ZoneLabelsWithoutDefects)
                                {
                                    String message = string.Format("Postcondition failed for accepted list: it is impossible to have {0} single defects on same region with length of {1}!", iGoodCount, ZoneLabelsWithoutDefects);
                                    throw new InvalidOperationException(string.Format(message));
                                }
                                ZoneLabelsWithoutDefects -= iGoodCount;
                            }
                        }

                        laneSum += ZoneLabelsWithoutDefects;
                    }
                }
                retVal += laneSum;
                // Added to, like the other lane counters, because a lane can have several zones.
                this.Lanes[lane].notAcceptedOverflowDefectsInsideUwzCount += laneSum;
            }
            return retVal;
        }

        /// <summary>
        /// Same open-interval count as for not accepted defects, but taken over the accepted list
        /// and added into acceptedSingleDefectsInsideUwzCount.
        /// </summary>
        private long countAcceptedDefectsInUserWasteZone(nqListLaneError[] acceptedDefects, nqUserWasteZone wasteZone, int activeLanes)
        {
            long retVal = 0;
            double start = wasteZone.Start - epsilon;
            double stop = wasteZone.Stop + epsilon;
            int startIdx = wasteZone.IsWebZone ? 0 : wasteZone.LaneStart;
            int stopIdx = wasteZone.IsWebZone ? activeLanes - 1 : wasteZone.LaneStop;
            for (int lane = startIdx; lane <= stopIdx; lane++)
            {
                nqListLaneError laneDefects = acceptedDefects[lane];
                long laneSum = 0;
                foreach (LaneError defect in laneDefects)
                {
                    if (defect == null)
                    {
                        break;
                    }
                    if (defect.DefectPosition > start && defect.DefectPosition < stop)
                    {
                        laneSum++;
                    }
                }
                retVal += laneSum;
                this.Lanes[lane].acceptedSingleDefectsInsideUwzCount += laneSum;
            }
            return retVal;
        }

        /// <summary>
        /// For each active lane, counts accepted defects not covered by any zone whose LaneStart is
        /// that lane, using the same epsilon widening. Matching on LaneStart alone is enough
        /// because the zones come from SplitAndJoinZones and each covers one lane.
        /// </summary>
        private long countAcceptedSingleDefectsNotInUserWasteZone(nqListUserWasteZone aSingleLaneUserWasteZoneCollection, nqListLaneError[] acceptedDefects, int ActiveLanes)
        {
            long retValLong = 0;
            for (int laneIdx = 0; laneIdx < ActiveLanes; laneIdx++)
            {
                nqListLaneError laneDefects = acceptedDefects[laneIdx];
                long res2 = 0;
                foreach (LaneError defect in laneDefects)
                {
                    if (defect == null)
                    {
                        break;
                    }
                    if (!aSingleLaneUserWasteZoneCollection.Any(p => (p.LaneStart == laneIdx) &&
                        (p.Start - epsilon < defect.DefectPosition) && (p.Stop + epsilon > defect.DefectPosition)))
                    {
                        res2++;
                    }
                }
                retValLong += res2;
                // Assigned rather than added, since this runs once per calculation and not once
                // per zone.
                this.Lanes[laneIdx].acceptedSingleDefectsOutsideUwzCount = res2;
            }
            return retValLong;
        }

        /// <summary>
        /// Runs the whole calculation from one DefectsData. aActiveLanes bounds the lane loops and
        /// the cross-check. A zone on a lane at or past aActiveLanes is counted in the web total
        /// but not in the lane sum, and a check below can then throw.
        /// </summary>
        public void calculateNetCounters(DefectsData aDefectsData, int aActiveLanes)
        {
            // Clear comes first because every zone count below adds to the existing base and lane
            // fields.
            this.Clear();

            nqListUserWasteZone aSingleLaneUserWasteZoneCollection = SplitAndJoinZones(aDefectsData.Workflow.UserWasteZoneCollection, aActiveLanes);

            foreach (nqUserWasteZone uwz in aSingleLaneUserWasteZoneCollection)
            {
                long notAcceptedSingle = countNotAcceptedSingleDefectsInUserWasteZone(aDefectsData.Defects, uwz, aActiveLanes);
                long notAcceptedOverflow = countNotAcceptedOverflowDefectsInUserWasteZone(aDefectsData.LaneWaste, uwz, aDefectsData.Defects, aDefectsData.Workflow.AcceptedDefects, aActiveLanes);
                long acceptedSingle = countAcceptedDefectsInUserWasteZone(aDefectsData.Workflow.AcceptedDefects, uwz, aActiveLanes);

                // Zone length in whole labels, inclusive of both ends: a zone from 10 to 20.5
                // gives ceiling(10.5) + 1 = 12. It is booked to LaneStart only, which is correct
                // because each zone spans one lane.
                Int64 lostSpace = (Int64)Math.Ceiling(uwz.Stop - uwz.Start) + 1;
                notAcceptedSingleDefectsInsideUwzCount += notAcceptedSingle;
                notAcceptedOverflowDefectsInsideUwzCount += notAcceptedOverflow;
                acceptedSingleDefectsInsideUwzCount += acceptedSingle;
                zonesSpaceInLabels += lostSpace;
                this.Lanes[uwz.LaneStart].zonesSpaceInLabels += lostSpace;
            }

            this.acceptedSingleDefectsOutsideUwzCount = countAcceptedSingleDefectsNotInUserWasteZone(aSingleLaneUserWasteZoneCollection, aDefectsData.Workflow.AcceptedDefects, aActiveLanes);

            long sumNotAcceptedSingleDefectsInsideUwzCount = 0;
            long sumNotAcceptedOverflowDefectsIsideUwzCount = 0;
            long sumAcceptedSingleDefectsInsideUwzCount = 0;
            long sumZonesSpaceInLabels = 0;
            long sumAcceptedSingleDefectsOutsideUwzCount = 0;

            // Cross-check: each web total must equal the sum over the first aActiveLanes lanes.
            // Otherwise an InvalidOperationException names the counter and both values.
            for (int k = 0; k < aActiveLanes; k++)
            {
                LaneNetCountersSupport lane = this.Lanes[k];
                sumNotAcceptedSingleDefectsInsideUwzCount += lane.notAcceptedSingleDefectsInsideUwzCount;
                sumNotAcceptedOverflowDefectsIsideUwzCount += lane.notAcceptedOverflowDefectsInsideUwzCount;
                sumAcceptedSingleDefectsInsideUwzCount += lane.acceptedSingleDefectsInsideUwzCount;
                sumZonesSpaceInLabels += lane.zonesSpaceInLabels;
                sumAcceptedSingleDefectsOutsideUwzCount += lane.acceptedSingleDefectsOutsideUwzCount;
            }
            if (sumNotAcceptedSingleDefectsInsideUwzCount != this.notAcceptedSingleDefectsInsideUwzCount)
            {
                String message = string.Format("The whole {0} of {1} is not equal to total of {2} for all lanes.", "notAcceptedSingleDefectsInsideUwzCount", notAcceptedSingleDefectsInsideUwzCount, sumNotAcceptedSingleDefectsInsideUwzCount);
                throw new InvalidOperationException(string.Format(message));
            }

            if (sumNotAcceptedOverflowDefectsIsideUwzCount != this.notAcceptedOverflowDefectsInsideUwzCount)
            {
                String message = string.Format("The whole {0} of {1} is not equal to total of {2} for all lanes.", "notAcceptedOverflowDefectsInsideUwzCount", notAcceptedOverflowDefectsInsideUwzCount, sumNotAcceptedOverflowDefectsIsideUwzCount);
                throw new InvalidOperationException(string.Format(message));
            }

            if (sumAcceptedSingleDefectsInsideUwzCount != this.acceptedSingleDefectsInsideUwzCount)
            {
                String message = string.Format("The whole {0} of {1} is not equal to total of {2} for all lanes.", "acceptedSingleDefectsInsideUwzCount", acceptedSingleDefectsInsideUwzCount, sumAcceptedSingleDefectsInsideUwzCount);
                throw new InvalidOperationException(string.Format(message));
            }

            if (sumZonesSpaceInLabels != this.zonesSpaceInLabels)
            {
                String message = string.Format("The whole lostSpace of {0} is not equal to total of {1} for all lanes.", zonesSpaceInLabels, sumZonesSpaceInLabels);
                throw new InvalidOperationException(string.Format(message));
            }

            if (sumAcceptedSingleDefectsOutsideUwzCount != this.acceptedSingleDefectsOutsideUwzCount)
            {
                String message = string.Format("The whole {0} of {1} is not equal to total of {2} for all lanes.", "acceptedSingleDefectsOutsideUwzCount", acceptedSingleDefectsOutsideUwzCount, sumAcceptedSingleDefectsOutsideUwzCount);
                throw new InvalidOperationException(string.Format(message));
            }
            // NumberOfActivelanes is set before SetActiveLaneState, which reads it as its loop
            // bound.
            this.HasLaneInformations = true;
            this.NumberOfActivelanes = aActiveLanes;
            this.SetActiveLaneState(aDefectsData.Workflow.UserLaneState);
        }

        /// <summary>
        /// Writes a flag and the optional ticket, then the base fields, then a flag followed, if
        /// set, by the lane mask, the lane count and that many lanes. BinaryRead has to read in
        /// exactly this order.
        /// </summary>
        protected override Int32 BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            // The ticket is written only if transmission is enabled and a ticket exists; the flag
            // tells the reader which case applies.
            Boolean hasTicket = transmittRollDescription && rollDescription != null;
            writer.Write(hasTicket);
            if (hasTicket)
            {
                io.BinaryWriteData(writer, rollDescription);
            }

            base.BinaryWrite(io, writer);

            writer.Write(hasLaneInformations);
            if (hasLaneInformations)
            {
                writer.Write(activeLanesState);
                writer.Write(numberOfActivelanes);
                for (int lane = 0; lane < numberOfActivelanes; lane++)
                {
                    io.BinaryWriteData(writer, Lanes[lane]);
                }
            }
            return -1;
        }

        protected override Int32 BinaryRead(IBinaryTypeIO io, BinaryReader reader, Int16 aObjectVersion)
        {
            // The ticket flag is stored as transmittRollDescription, so an object read from a
            // stream without a ticket will not send one on when it is written again. A ticket
            // already held is kept.
            transmittRollDescription = reader.ReadBoolean();
            if (transmittRollDescription)
            {
                if (rollDescription == null)
                {
                    rollDescription = new RollTicket();
                }
                io.ReadObjectData(reader, rollDescription);
            }
            
            base.BinaryRead(io, reader, aObjectVersion);

            hasLaneInformations = reader.ReadBoolean();
            if (hasLaneInformations)
            {
                activeLanesState = reader.ReadUInt32();
                Int32 laneCount = reader.ReadInt32();
                // The count is range-checked before it bounds the loop, since a value above 32
                // would index past Lanes.
                if (laneCount < 0 || laneCount > Lanes.Length)
                {
                    throw new InvalidDataException(string.Format("Number of active lanes {0} is out of range 0..{1}.", laneCount, Lanes.Length));
                }
                numberOfActivelanes = laneCount;
                for (int lane = 0; lane < numberOfActivelanes; lane++)
                {
                    io.ReadObjectData(reader, Lanes[lane]);
                }
            }

            // Raised after the whole object is read. The handler is taken into a local copy first,
            // so a handler removed between the null check and the call cannot cause a
            // NullReferenceException.
            var receiveNetCounter = this.EvtWebNetCountersSupportChangedFromClient;
            if (receiveNetCounter != null)
            {
                receiveNetCounter(this);
            }
            return -1;
        }
    }
}

/*
 * Keeps the user's edits on top of a parent DefectsData: per-lane lists of accepted defects, waste
 * zones, ignore zones and a flag state for each of 32 lanes. Defects move, one at a time or by
 * ignore zone, between the parent's per-lane Defects lists and the accepted lists here. Each move
 * inserts at a slot found from DefectPosition, so a lane that is ascending stays ascending. Most
 * zone edits run under a lock object and then call Parent.NotifyAllPresentersToUpdate with
 * Invalidate once the lock is released. Zones are dragged by selecting an edge and feeding mouse
 * deltas to ResizeZone, which clamps horizontal edges to the parent's Minimum..Maximum, and waste
 * zones, lane states and accepted defects are stored and read back through IBinaryAccess in one
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeStorage.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TubeSystem.Objects
{
    /// <summary>
    /// Several fields are readonly, so ordinary code can only change their contents; AssignData
    /// replaces them through reflection.
    /// </summary>
    public class DefectWorkflowData : IBinaryAccess
    {
        /// <summary>
        /// Taken by the methods here that change UserWasteZoneCollection; the Has and GetFirst
        /// query methods, ShiftEntries and InvertEntries work on the zones without it.
        /// </summary>
        public object userWasteLock = new object();
        /// <summary>
        /// Taken by AddUserIgnoreZone and RemoveSelectedUserIgnoreZones around their changes to
        /// UserIgnoreZoneCollection.
        /// </summary>
        public object userIgnoreLock = new object();

        /// <summary>
        /// Supplies the per-lane Defects lists, the Minimum and Maximum used for clamping, and the
        /// presenter notification; it stays null when the protected constructor is used.
        /// </summary>
        public readonly DefectsData Parent;

        public readonly nqListUserWasteZone UserWasteZoneCollection = new nqListUserWasteZone(200); /* List with UserWasteZones */
        /// <summary>
        /// 200 is the starting capacity of the List, not a limit on the number of zones.
        /// </summary>
        public readonly List<nqUserIgnoreZone> UserIgnoreZoneCollection = new(200); /* List with UserIgnoreZones */
        /// <summary>
        /// One flag set per lane, indexed by lane number; entries start at the zero value of
        /// nqLaneState, and the lane methods set and clear the lsUserSelected and lsUserDisabled
        /// bits on them.
        /// </summary>
        public readonly nqLaneState[] UserLaneState = new nqLaneState[32]; /* Maxima 32 lanes possible */

        /// <summary>
        /// Passed as the first constructor argument of every accepted-defect lane list.
        /// </summary>
        protected const int InitialLaneCapacity = 10000;
        
        /// <summary>
        /// One list per lane, 32 in all to match UserLaneState, each built with InitialLaneCapacity
        /// and its own lane index 0 to 31; the accept and reject methods insert into these lists so
        /// that they stay in ascending DefectPosition.
        /// </summary>
        protected nqListLaneError[] _acceptedDefects = new nqListLaneError[]
        {
            new(InitialLaneCapacity, 0),
            new(InitialLaneCapacity, 1),
            new(InitialLaneCapacity, 2),
            new(InitialLaneCapacity, 3),
            new(InitialLaneCapacity, 4),
            new(InitialLaneCapacity, 5),
            new(InitialLaneCapacity, 6),
            new(InitialLaneCapacity, 7),
            new(InitialLaneCapacity, 8),
            new(InitialLaneCapacity, 9),
            new(InitialLaneCapacity, 10),
            new(InitialLaneCapacity, 11),
            new(InitialLaneCapacity, 12),
            new(InitialLaneCapacity, 13),
            new(InitialLaneCapacity, 14),
            new(InitialLaneCapacity, 15),
            new(InitialLaneCapacity, 16),
            new(InitialLaneCapacity, 17),
            new(InitialLaneCapacity, 18),
            new(InitialLaneCapacity, 19),
            new(InitialLaneCapacity, 20),
            new(InitialLaneCapacity, 21),
            new(InitialLaneCapacity, 22),
            new(InitialLaneCapacity, 23),
            new(InitialLaneCapacity, 24),
            new(InitialLaneCapacity, 25),
            new(InitialLaneCapacity, 26),
            new(InitialLaneCapacity, 27),
            new(InitialLaneCapacity, 28),
            new(InitialLaneCapacity, 29),
            new(InitialLaneCapacity, 30),
            new(InitialLaneCapacity, 31)
        };

        /// <summary>
        /// Only the parent is set here; the zone, lane and accepted-defect containers come from the
        /// field initializers, so a new instance starts with no zones and empty lanes.
        /// </summary>
        public DefectWorkflowData(DefectsData aParent)
        {
            Parent = aParent;
        }

        private uint ActiveLanesState
        {
            get
            {
                uint result = 0;
                for (int i = 31; i > 0; i--)
                {
                    result <<= 1;
                    result |= (uint)(UserLaneState[i].HasFlag(nqLaneState.lsUserDisabled) ? 0 : 1);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the live array, so a caller that changes a lane list changes this object's
        /// accepted defects.
        /// </summary>
        public nqListLaneError[] AcceptedDefects
        {
            get { return _acceptedDefects; }
        }

        public enum ClearWorkflowMode
        {
            /// <summary>
            /// Clear still removes waste zones and enables all lanes, but accepted defects stay
            /// where they are.
            /// </summary>
            LeaveAcceptedDefects = 0,
            /// <summary>
            /// Accepted defects are discarded, not handed back to the parent's lists.
            /// </summary>
            ClearAcceptedDefects = 1,
            /// <summary>
            /// Accepted defects are moved back into the parent's Defects lists at their sorted
            /// positions.
            /// </summary>
            RejectAcceptedDefects = 2,
            /// <summary>
            /// Undoes all the user did: accepted defects go back to the parent's defects, waste
            /// and ignore zones go, lanes are enabled and unselected.
            /// </summary>
            ClearUserChanges = 3,
        }

        public enum ToggleBool
        {
            False = 0,
            True = 1,
            Toggle = 2,
        }

        private void NotifyAllBookmarksPresentersToUpdate()
        {
        }

        /// <summary>
        /// Moves every accepted defect and both kinds of zone by the same offset. For example,
        /// shift 5 turns a zone 10..20 into 15..25 and a defect at 12 into 17. No lock is taken and
        /// no notification is sent.
        /// </summary>
        public void ShiftEntries(double shift)
        {
            foreach (var item in _acceptedDefects)
            {
                foreach (LaneError entry in item)
                {
                    entry.DefectPosition += shift;
                }
            }
            foreach (var item in UserWasteZoneCollection)
            {
                item.Start += shift;
                item.Stop += shift;
            }
            foreach (var item in UserIgnoreZoneCollection)
            {
                item.Start += shift;
                item.Stop += shift;
            }

        }

        /// <summary>
        /// Mirrors all positions by mapping x to maximum - x. With maximum 100, a zone 10..30
        /// becomes 70..90 and a defect at 30 ends at 70.
        /// </summary>
        public void InvertEntries(double maximum, bool reverseAll)
        {
            foreach (nqListLaneError errorListOfLanes in _acceptedDefects)
            {
                foreach (LaneError entry in errorListOfLanes)
                {
                    entry.DefectPosition = maximum - entry.DefectPosition;
                }
                // Mirroring turns an ascending lane into a descending one, so reversing restores
                // the ascending order that the FindLastIndex inserts in AcceptDefect and
                // RejectDefect rely on.
                errorListOfLanes.Reverse();
            }

            foreach (nqWasteStartStop zone in UserWasteZoneCollection)
            {
                // Start and Stop swap roles under mirroring, so the old Stop is saved before Stop
                // is overwritten: 10..30 with maximum 100 gives Stop 90, then Start 70.
                double oldvalue = zone.Stop;
                zone.Stop = maximum - zone.Start;
                zone.Start = maximum - oldvalue;
            }

            UserWasteZoneCollection.Reverse();//as order is important reverse

            foreach (nqUserIgnoreZone zone in UserIgnoreZoneCollection)
            {
                // Same swap as for waste zones, written from the Start side.
                double oldvalue = zone.Start;
                zone.Start = maximum - zone.Stop;
                zone.Stop = maximum - oldvalue;
            }

            UserIgnoreZoneCollection.Reverse();//as order is important reverse
        }

        /// <summary>
        /// For a web zone the lane arguments are ignored and the two-argument constructor is used.
        /// When IsSelected is true, every existing zone is unselected first, so the new zone is the
        /// only selected one afterwards. Returns the new zone, and presenters are notified after
        /// the lock is released.
        /// </summary>
        public nqUserWasteZone AddUserWasteZone(bool isWebZone, double startPosition, double stopPosition, int startLane, int stopLane, bool IsSelected = false)
        {
            nqUserWasteZone zone = null;

            lock (userWasteLock)
            {
                if (IsSelected)
                {
                    int tempCount = UserWasteZoneCollection.Count;
                    for (int i = 0; i < tempCount; i++)//unselect all zones
                    {
                        nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                        // Null entries are skipped rather than failing.
                        currentZone?.Unselect();
                    }
                }

                if (isWebZone == false)
                {
                    zone = new(startPosition, stopPosition, startLane, stopLane) { IsSelected = IsSelected };
                }
                else 
                { 
                    zone = new(startPosition, stopPosition) { IsSelected = IsSelected };
                }

                UserWasteZoneCollection.Add(zone);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
            NotifyAllBookmarksPresentersToUpdate();

            return zone;
        }

        /// <summary>
        /// Compares by reference through object casts, so any overloaded == or Equals on the zone
        /// type is bypassed. Only that exact instance is removed, including every occurrence of it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RemoveUserWasteZone(nqListUserWasteZone userWasteZoneCollection, nqWasteStartStop zone)
        {
            userWasteZoneCollection.RemoveAll((t) 
                => 
                (object)zone == (object)t);
        }

        /// <summary>
        /// Removes the zone under userWasteLock and then invalidates the presenters; a zone that is
        /// not in the collection leaves it unchanged but still triggers the notification.
        /// </summary>
        public void RemoveUserWasteZone(nqWasteStartStop zone)
        {
            lock (userWasteLock)
            {
                RemoveUserWasteZone(UserWasteZoneCollection, zone);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Merges zones: every entry of unionWasteZones found in the collection is removed, and one
        /// new zone spanning startPosition..stopPosition is added. The list from
        /// CheckWasteZoneUnion, after UnionWasteZone has widened the range over it, fits here as
        /// unionWasteZones. This overload takes no lock itself.
        /// </summary>
        public static void ReplaceUserWasteZones(nqListUserWasteZone userWasteZoneCollection, bool isWebZone, double startPosition, double stopPosition, List<nqWasteStartStop> unionWasteZones, int startlane, int stopLane, bool IsSelected = false)
        {
            // Matching uses List.Contains, so it follows the zone type's Equals. unionWasteZones
            // must not be null when the collection has entries, because the predicate calls
            // Contains on it.
            userWasteZoneCollection.RemoveAll((t) 
                => unionWasteZones.Contains(t));

            // Unselecting happens after the removal, so only the remaining zones are touched and
            // the new zone ends up the only selected one.
            if (IsSelected)
            {
                int tempCount = userWasteZoneCollection.Count;
                for (int i = 0; i < tempCount; i++)//unselect all zones
                {
                    nqUserWasteZone currentZone = userWasteZoneCollection[i];

                    if (currentZone != null)
                    {
                        currentZone.IsSelected = false;
                    }
                }
            }

            nqUserWasteZone zone;

            // As in AddUserWasteZone, web zones are built without lane bounds.
            if (isWebZone == false)
            { 
                zone = new(startPosition, stopPosition, startlane, stopLane) 
                { 
                    IsSelected = IsSelected 
                };
            }
            else
            {
                zone = new(startPosition, stopPosition)
                {
                    IsSelected = IsSelected
                };
            }

            userWasteZoneCollection.Add(zone);
        }

        /// <summary>
        /// Locked wrapper around the static overload; it notifies presenters after the lock is
        /// released.
        /// </summary>
        public void ReplaceUserWasteZones(bool isWebZone, double startPosition, double stopPosition, List<nqWasteStartStop> unionWasteZones, int startlane, int stopLane, bool IsSelected = false)
        {
            lock (userWasteLock)
            {
                ReplaceUserWasteZones(UserWasteZoneCollection, isWebZone, startPosition, stopPosition, unionWasteZones, startlane, stopLane, IsSelected);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it, so references to
        /// UserWasteZoneCollection held elsewhere see the new zones.
        /// </summary>
        public void SetUserWasteZones(List<nqUserWasteZone> userWasteZones)
        {
            lock (userWasteLock)
            {
                UserWasteZoneCollection.Clear();
                UserWasteZoneCollection.AddRange(userWasteZones);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Clears the selection on every zone without removing any, then invalidates presenters.
        /// </summary>
        public void UnselectUserWasteZones()
        {
            lock (userWasteLock)
            {
                int tempCount = UserWasteZoneCollection.Count;
                for (int i = 0; i < tempCount; i++)
                {
                    nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                    currentZone?.Unselect();
                }
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Collects the selected zones first and removes them in one RemoveAll, so the collection
        /// is not modified while the index loop is reading it.
        /// </summary>
        public void RemoveSelectedtUserWasteZones()
        {
            lock (userWasteLock)
            {
                int tempCount = UserWasteZoneCollection.Count;
                List<nqUserWasteZone> toRemove = new List<nqUserWasteZone>(10);
                for (int i = 0; i < tempCount; i++)
                {
                    nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                    if ((currentZone != null) && currentZone.IsSelected)
                    {
                        toRemove.Add(currentZone);
                    }
                }

                UserWasteZoneCollection.RemoveAll((t) => toRemove.Contains(t));
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Waste zones are cleared and all lanes enabled before the accepted defects are handled.
        /// Ignore zones are left in place in every mode but ClearUserChanges.
        /// </summary>
        public void Clear(ClearWorkflowMode aClearWorkflowMode)
        {
            ClearAllUserWasteZones();
            EnableAllLanes();
            
            // LeaveAcceptedDefects, and any value outside the enum, fall through to the default
            // and change nothing more.
            switch (aClearWorkflowMode)
            {
                case ClearWorkflowMode.ClearAcceptedDefects:
                    ClearAcceptedDefects();
                    break;
                case ClearWorkflowMode.RejectAcceptedDefects:
                    RejectAcceptedDefects();
                    break;
                case ClearWorkflowMode.ClearUserChanges:
                    RejectAcceptedDefects();
                    ClearAllUserIgnoreZones();
                    UnselectAllLanes();
                    break;
                case ClearWorkflowMode.LeaveAcceptedDefects:
                default:
                    break;
            }
        }

        /// <summary>
        /// Empties each lane list in place; the defects are dropped, not returned to
        /// Parent.Defects.
        /// </summary>
        private void ClearAcceptedDefects()
        {
            foreach (nqListLaneError accepedDefectLane in _acceptedDefects)
            {
                accepedDefectLane.Clear();
            }
        }

        /// <summary>
        /// Moves every accepted defect back to the parent's list for the same lane, using the array
        /// index as the lane number.
        /// </summary>
        private void RejectAcceptedDefects()
        {
            for (int i = 0; i < _acceptedDefects.Length; i++)
            {
                nqListLaneError accepedDefectLane = _acceptedDefects[i];
                LaneError defect;
                // The loop ends because each RejectDefect call removes the entry just read, so
                // FirstOrDefault returns null once the lane is empty.
                while ((defect  = accepedDefectLane.FirstOrDefault()) != null)
                {
                    RejectDefect(defect, i);
                }
            }
        }

        /// <summary>
        /// Empties the waste-zone list under its lock and invalidates presenters; Clear calls it in
        /// every mode.
        /// </summary>
        public void ClearAllUserWasteZones()
        {
            lock (userWasteLock)
            {
                UserWasteZoneCollection.Clear();
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Reads without userWasteLock and takes the count once, so the loop bounds stay fixed.
        /// </summary>
        public bool HasSelectedUserWasteZones()
        {
            if (UserWasteZoneCollection == null)
            {
                return false;
            }

            if (UserWasteZoneCollection.Count <= 0)
            {
                return false;
            }

            int tempCount = UserWasteZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first zone that passes the selection test below, or null for an empty
        /// collection; MoveSelectedWasteZone uses it to pick the zone to resize.
        /// </summary>
        public nqUserWasteZone GetFirstSelectedUserWasteZone()
        {
            if (UserWasteZoneCollection == null)
            {
                return null;
            }

            if (UserWasteZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserWasteZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                if (
                        (currentZone != null) && 
                        (
                          ((currentZone.IsSelected == true) && 
                          ((currentZone.IsLeftSiteSelected == true) || 
                          (currentZone.IsRightSiteSelected == true))
                          ) || 
                          (((currentZone.IsTopSiteSelected == true) || 
                          (currentZone.IsBottomSiteSelected == true)) && 
                          (currentZone.IsWebZone == false))
                        )
                   )
                {
                    return currentZone;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the first zone in an active drag: selected, mouse button down, IsMouseMoved set by
        /// ResizeZone, and a draggable edge selected. Top and bottom edges count only for zones
        /// that are not web zones, which matches ResizeZone changing those edges only on non-web
        /// zones.
        /// </summary>
        public nqUserWasteZone GetFirstMovedUserWasteZone()
        {
            if (UserWasteZoneCollection == null)
            {
                return null;
            }

            if (UserWasteZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserWasteZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected && currentZone.IsMouseDown && currentZone.IsMouseMoved)
                {
                    if (currentZone.IsLeftSiteSelected || currentZone.IsRightSiteSelected || ((currentZone.IsTopSiteSelected || currentZone.IsBottomSiteSelected) && currentZone.IsWebZone == false))
                    {
                        return currentZone;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first selected zone whose IsMoveConfirmed is true, or null; no edge or mouse
        /// state is checked.
        /// </summary>
        public nqUserWasteZone GetFirstMoveConfirmedUserWasteZone()
        {
            if (UserWasteZoneCollection == null)
            {
                return null;
            }

            if (UserWasteZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserWasteZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserWasteZone currentZone = UserWasteZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected && currentZone.IsMoveConfirmed == true)
                {
                    return currentZone;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies a drag delta to the zone that GetFirstSelectedUserWasteZone picks; nothing
        /// happens when none is found.
        /// </summary>
        public void MoveSelectedWasteZone(double deltaX, double deltaY)
        {
            nqUserZone currentZone = GetFirstSelectedUserWasteZone();
            ResizeZone(deltaX, deltaY, currentZone);
        }

        /// <summary>
        /// Shared by waste and ignore zones through the nqUserZone base. Only one horizontal edge
        /// moves per call, and the left edge takes precedence over the right. The new value is
        /// clamped to the parent's range: with Minimum 0 and Maximum 1000, Start 5 and deltaX -10
        /// give Start 0. Top and bottom drawing coordinates move unclamped, and only on non-web
        /// zones. IsMouseMoved is set even when no edge moved, and the GetFirstMoved methods look
        /// for it.
        /// </summary>
        private void ResizeZone(double deltaX, double deltaY, nqUserZone current)
        {
            if (current == null)
            {
                return;
            }

            if (current.IsLeftSiteSelected)
            {
                current.Start = AdjustToRollRange(current.Start + deltaX);
            }
            else if (current.IsRightSiteSelected)
            {
                current.Stop = AdjustToRollRange(current.Stop + deltaX);
            }

            if (!current.IsWebZone)
            {
                if (current.IsTopSiteSelected)
                {
                    current.TopDrawingY += deltaY;
                }
                else if (current.IsBottomSiteSelected)
                {
                    current.BottomDrawingY += deltaY;
                }
            }

            current.IsMouseMoved = true;

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Clamps to Parent.Minimum..Parent.Maximum; the Maximum check runs second, so if Minimum
        /// exceeded Maximum the result would be Maximum.
        /// </summary>
        private double AdjustToRollRange(double value)
        {
            if (value < Parent.Minimum)
            {
                value = Parent.Minimum;
            }

            if (value > Parent.Maximum)
            {
                value = Parent.Maximum;
            }

            return value;
        }

        /// <summary>
        /// Collects the zones that overlap startPosition..stopPosition and share the zone kind and
        /// both lane bounds. Returns null, not an empty list, when the collection is empty or
        /// nothing overlaps, so callers must check before using the result.
        /// </summary>
        public static List<nqWasteStartStop> CheckWasteZoneUnion(nqListUserWasteZone userWasteZoneCollection, bool isWebZone, double startPosition, double stopPosition, int startLane, int stopLane)
        {
            List<nqWasteStartStop> unionCollection = null;

            int curCount = userWasteZoneCollection.Count;
            if (curCount <= 0)
                return null;
            for (int i = 0; i < curCount; i++)
            {
                nqUserWasteZone curZone = userWasteZoneCollection[i];

                if ((isWebZone == curZone.IsWebZone) && (startLane == curZone.LaneStart) && (stopLane == curZone.LaneStop))
                {
                    // The three tests catch a zone holding the new start, a zone holding the new
                    // stop, or a zone lying inside the new range. With an existing zone 10..20,
                    // the new ranges 15..30, 5..12 and 5..25 all match. 20..30 matches too,
                    // because shared ends count.
                    if ((curZone.Start <= startPosition && curZone.Stop >= startPosition) ||
                        (curZone.Start <= stopPosition && curZone.Stop >= stopPosition) ||
                        (curZone.Start >= startPosition && curZone.Stop <= stopPosition))
                    {
                        if (unionCollection == null)
                            unionCollection = new List<nqWasteStartStop>();

                        unionCollection.Add(curZone);
                    }
                }
            }

            return unionCollection;

        }

        public List<nqWasteStartStop> CheckWasteZoneUnion(bool isWebZone, double startPosition, double stopPosition, int startLane, int stopLane)
        {
            return CheckWasteZoneUnion(UserWasteZoneCollection, isWebZone, startPosition, stopPosition, startLane, stopLane);
        }

        /// <summary>
        /// Widens the range over the zones that contain its ends. With start 15, stop 30 and zones
        /// 10..20 and 25..40, start becomes 10 and stop becomes 40. A zone lying wholly inside the
        /// range changes nothing, and the list must not be null.
        /// </summary>
        public static void UnionWasteZone(ref double startPosition, ref double stopPosition, List<nqWasteStartStop> unionCollection)
        {
            foreach (nqWasteStartStop z in unionCollection)
            {
                if (z.Start <= startPosition && z.Stop >= startPosition)
                    startPosition = z.Start;

                if (z.Start <= stopPosition && z.Stop >= stopPosition)
                    stopPosition = z.Stop;
            }
        }

        /// <summary>
        /// Same selection handling as AddUserWasteZone, but every ignore zone carries lane bounds
        /// and the work is done under userIgnoreLock.
        /// </summary>
        public nqUserIgnoreZone AddUserIgnoreZone(double startPosition, double stopPosition, int startLane, int stopLane, bool IsSelected = false)
        {
            nqUserIgnoreZone zone = null;

            lock (userIgnoreLock)
            {
                if (IsSelected)
                {
                    int tempCount = UserIgnoreZoneCollection.Count;
                    for (int i = 0; i < tempCount; i++)//unselect all zones
                    {
                        nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                        if (currentZone != null)
                        {
                            currentZone.Unselect();
                        }
                    }
                }

                UserIgnoreZoneCollection.Add(zone = new(startPosition, stopPosition, startLane, stopLane) { IsSelected = IsSelected });
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();

            return zone;
        }

        /// <summary>
        /// Two-pass removal like RemoveSelectedtUserWasteZones: the selected zones are gathered
        /// first, then removed with RemoveAll.
        /// </summary>
        public void RemoveSelectedUserIgnoreZones()
        {
            lock (userIgnoreLock)
            {
                int tempCount = UserIgnoreZoneCollection.Count;
                List<nqUserIgnoreZone> toRemove = new List<nqUserIgnoreZone>(10);
                for (int i = 0; i < tempCount; i++)
                {
                    nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                    if ((currentZone != null) && currentZone.IsSelected)
                    {
                        toRemove.Add(currentZone);
                    }
                }

                UserIgnoreZoneCollection.RemoveAll((t) => toRemove.Contains(t));
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Empties the ignore-zone list and invalidates presenters; Clear calls it only for
        /// ClearUserChanges.
        /// </summary>
        public void ClearAllUserIgnoreZones()
        {
            lock (userWasteLock)
            {
                UserIgnoreZoneCollection.Clear();
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Same scan as HasSelectedUserWasteZones, without taking a lock.
        /// </summary>
        public bool HasSelectedUserIgnoreZones()
        {
            if (UserIgnoreZoneCollection == null)
            {
                return false;
            }

            if (UserIgnoreZoneCollection.Count <= 0)
            {
                return false;
            }

            int tempCount = UserIgnoreZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first selected ignore zone, whichever edge, if any, is selected.
        /// </summary>
        public nqUserIgnoreZone GetFirstSelectedUserIgnoreZone()
        {
            if (UserIgnoreZoneCollection == null)
            {
                return null;
            }

            if (UserIgnoreZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserIgnoreZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                if ((currentZone != null) && currentZone.IsSelected)
                {
                    return currentZone;
                }
            }

            return null;
        }

        /// <summary>
        /// Any of the four edges counts, with no web-zone check; this is the zone that
        /// MoveSelectedIgnoreZone resizes.
        /// </summary>
        public nqUserIgnoreZone GetFirstMoveSelectedUserIgnoreZone()
        {
            if (UserIgnoreZoneCollection == null)
            {
                return null;
            }

            if (UserIgnoreZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserIgnoreZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected)
                {
                    if (currentZone.IsLeftSiteSelected || currentZone.IsRightSiteSelected || currentZone.IsTopSiteSelected || currentZone.IsBottomSiteSelected)
                    {
                        return currentZone;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches GetFirstMovedUserWasteZone, except that top and bottom edges count for every
        /// ignore zone.
        /// </summary>
        public nqUserIgnoreZone GetFirstMovedUserIgnoreZone()
        {
            if (UserIgnoreZoneCollection == null)
            {
                return null;
            }

            if (UserIgnoreZoneCollection.Count <= 0)
            {
                return null;
            }

            int tempCount = UserIgnoreZoneCollection.Count;
            for (int i = 0; i < tempCount; i++)
            {
                nqUserIgnoreZone currentZone = UserIgnoreZoneCollection[i];

                if (currentZone != null && currentZone.IsSelected && currentZone.IsMouseDown && currentZone.IsMouseMoved)
                {
                    if (currentZone.IsLeftSiteSelected || currentZone.IsRightSiteSelected || currentZone.IsTopSiteSelected || currentZone.IsBottomSiteSelected)
                    {
                        return currentZone;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resizes the first selected ignore zone that has an edge selected; nothing happens when
        /// none qualifies.
        /// </summary>
        public void MoveSelectedIgnoreZone(double deltaX, double deltaY)
        {
            nqUserZone zone = GetFirstMoveSelectedUserIgnoreZone();
            ResizeZone(deltaX, deltaY, zone);
        }

        /// <summary>
        /// Sets lsUserSelected on one lane, optionally after clearing it on all lanes. An
        /// out-of-range lane is ignored and sends no notification, though UnselectAllLanes will
        /// already have notified when unselectOthers is true.
        /// </summary>
        public void SelectLane(int lane, bool unselectOthers = false)//used for highlighting lanes
        {
            if (unselectOthers == true)
            {
                UnselectAllLanes();
            }

            if (lane >= 0 && lane < UserLaneState.Length)
            {
                UserLaneState[lane] |= nqLaneState.lsUserSelected;

                Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

                NotifyAllBookmarksPresentersToUpdate();
            }
        }

        public void UnselectAllLanes()//used for highlighting lanes
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                // Clears only the selected bit and leaves lsUserDisabled and any other flags
                // untouched.
                UserLaneState[i] = UserLaneState[i] & (~nqLaneState.lsUserSelected);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Clears lsUserDisabled on all 32 lanes and keeps their selection; Clear calls it in every
        /// mode.
        /// </summary>
        public void EnableAllLanes()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                UserLaneState[i] = UserLaneState[i] & (~nqLaneState.lsUserDisabled);
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Sets lsUserDisabled on each lane that carries lsUserSelected; the selection itself is
        /// kept.
        /// </summary>
        public void DisableSelectedLanes()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                if (UserLaneState[i].HasFlag(nqLaneState.lsUserSelected))
                {
                    UserLaneState[i] |= nqLaneState.lsUserDisabled;
                }
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        public void EnableSelectedLanes()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                if (UserLaneState[i].HasFlag(nqLaneState.lsUserSelected))
                {
                    UserLaneState[i] = UserLaneState[i] & (~nqLaneState.lsUserDisabled);
                }
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        /// <summary>
        /// Flips lsUserDisabled on each selected lane separately, so a mix of enabled and disabled
        /// lanes stays mixed but inverted.
        /// </summary>
        public void ToggleSelectedLanes()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                if (UserLaneState[i].HasFlag(nqLaneState.lsUserSelected))
                {
                    if (UserLaneState[i].HasFlag(nqLaneState.lsUserDisabled))
                    {
                        UserLaneState[i] = UserLaneState[i] & (~nqLaneState.lsUserDisabled);
                    }
                    else
                    {
                        UserLaneState[i] |= nqLaneState.lsUserDisabled;
                    }
                }
            }

            Parent.NotifyAllPresentersToUpdate(NotifyAction.Invalidate);

            NotifyAllBookmarksPresentersToUpdate();
        }

        public bool HasSelectedLane()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                if (UserLaneState[i].HasFlag(nqLaneState.lsUserSelected))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// HasFlag with the combined value needs both bits, so this is true only when some lane is
        /// selected and disabled at once.
        /// </summary>
        public bool IsSelectedLaneDisabled()
        {
            for (int i = 0; i < UserLaneState.Length; i++)
            {
                if (UserLaneState[i].HasFlag(nqLaneState.lsUserDisabled | nqLaneState.lsUserSelected))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds lsUserDisabled to each listed lane and skips indexes at or above the lane count.
        /// Unlike the other lane-changing methods, it sends no presenter notification.
        /// </summary>
        public void DisableLanes(int[] disabledlanes)
        {
            foreach (int lane in disabledlanes)
            {
                if (lane < UserLaneState.Length)
                {
                    UserLaneState[lane] |= nqLaneState.lsUserDisabled;
                }
            }
        }

        /// <summary>
        /// Moves the entry from the parent's list for its lane into the accepted list. Nothing
        /// happens if FoundEntry is null or the entry is not in the parent's list, so an already
        /// accepted defect is left alone.
        /// </summary>
        public void AcceptDefect(SelectedDefectEntry selectedDefectEntry)
        {
            if (selectedDefectEntry.FoundEntry == null)
                return;

            LaneError foundEntry = selectedDefectEntry.FoundEntry;
            int lane = selectedDefectEntry.Lane;

            nqListLaneError discardedDefects = Parent.Defects[lane];
            if (discardedDefects.Contains(foundEntry))
            {               
                discardedDefects.Remove(foundEntry);

                nqListLaneError acceptedDefect = AcceptedDefects[lane];
                double firstDefectPosition = foundEntry.DefectPosition;
                // FindLastIndex gives the last entry below the new position, and +1 places the new
                // entry right after it, ahead of any equal positions. Accepted positions 10, 20,
                // 30 and a new defect at 25 give index 1 + 1 = 2, so the lane reads 10, 20, 25,
                // 30. An empty lane gives -1 + 1 = 0.
                int index = acceptedDefect.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                acceptedDefect.Insert(index, foundEntry);
            }
        }

        /// <summary>
        /// Counterpart of AcceptDefect; a null FoundEntry is ignored.
        /// </summary>
        public void RejectDefect(SelectedDefectEntry selectedDefectEntry)
        {
            if (selectedDefectEntry.FoundEntry == null)
            {
                return;
            }

            LaneError foundEntry = selectedDefectEntry.FoundEntry;
            int lane = selectedDefectEntry.Lane;

            RejectDefect(foundEntry, lane);
        }

        /// <summary>
        /// Moves the entry from the accepted list back into the parent's list for the lane, using
        /// the same sorted insert as AcceptDefect; an entry not in the accepted list is left where
        /// it is.
        /// </summary>
        private void RejectDefect(LaneError foundEntry, int lane)
        {
            if (foundEntry == null)
            {
                return;
            }

            nqListLaneError acceptedDefects = AcceptedDefects[lane];
            if (acceptedDefects.Contains(foundEntry))
            {
                acceptedDefects.Remove(foundEntry);

                nqListLaneError discardedDefect = Parent.Defects[lane];
                double firstDefectPosition = foundEntry.DefectPosition;
                int index = discardedDefect.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                discardedDefect.Insert(index, foundEntry);
            }
        }

        /// <summary>
        /// Accepts the defect if it is in the parent's list, and otherwise rejects it if it is
        /// accepted. Returns Accepted or NotAccepted for the move made, and Unknown for a null
        /// entry or one found in neither list.
        /// </summary>
        public DefectAcceptedState ToggleDefect(SelectedDefectEntry selectedDefectEntry)
        {
            if (selectedDefectEntry.FoundEntry == null)
                return DefectAcceptedState.Unknown;

            LaneError foundEntry = selectedDefectEntry.FoundEntry;
            int lane = selectedDefectEntry.Lane;

            nqListLaneError discardedDefects = Parent.Defects[lane];
            if (discardedDefects.Contains(foundEntry))
            {
                discardedDefects.Remove(foundEntry);

                nqListLaneError acceptedDefect = AcceptedDefects[lane];
                double firstDefectPosition = foundEntry.DefectPosition;
                int index = acceptedDefect.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                acceptedDefect.Insert(index, foundEntry);

                return DefectAcceptedState.Accepted;
            }

            nqListLaneError acceptedDefects = AcceptedDefects[lane];
            if (acceptedDefects.Contains(foundEntry))
            {
                acceptedDefects.Remove(foundEntry);

                nqListLaneError discardDefect = Parent.Defects[lane];
                double firstDefectPosition = foundEntry.DefectPosition;
                int index = discardDefect.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                discardDefect.Insert(index, foundEntry);

                return DefectAcceptedState.NotAccepted;
            }

            return DefectAcceptedState.Unknown;
        }

        /// <summary>
        /// IsMarkedAsAcceptedState on the zone decides the direction and is flipped after the move,
        /// so repeated calls alternate between accepting and rejecting the zone's defects.
        /// </summary>
        public void ToggleDefectsInIgnoreZone(nqUserIgnoreZone ignoreZone)
        {
            if (ignoreZone.IsMarkedAsAcceptedState)
            {
                RejectDefectsInIgnoreZone(ignoreZone);
                ignoreZone.IsMarkedAsAcceptedState = false;
            }
            else
            {
                AcceptDefectsInIgnoreZone(ignoreZone);
                ignoreZone.IsMarkedAsAcceptedState = true;
            }
        }

        /// <summary>
        /// For each lane from LaneStart to LaneStop inclusive, moves every rejected defect whose
        /// position lies in Start..Stop, both ends included, into the accepted list.
        /// </summary>
        public void AcceptDefectsInIgnoreZone(nqUserIgnoreZone ignoreZone)
        {
            for (int lane = ignoreZone.LaneStart; lane <= ignoreZone.LaneStop; lane++)
            {
                nqListLaneError discardedDefects = Parent.Defects[lane];
                List<LaneError> subList = new List<LaneError>();
                // Where keeps the source order, so the block stays ascending if the lane was.
                subList.AddRange(discardedDefects.Where(i => i.DefectPosition >= ignoreZone.Start && i.DefectPosition <= ignoreZone.Stop));
                if (subList.Count > 0)
                {
                    discardedDefects.RemoveAll(t => subList.Contains(t));
                    nqListLaneError accepedDefects = AcceptedDefects[lane];
                    double firstDefectPosition = subList.First().DefectPosition;
                    // The whole block goes in at the slot found for its first entry. With accepted
                    // positions 5, 50 and a block 10, 12, 20, the index is 0 + 1 = 1, giving 5,
                    // 10, 12, 20, 50.
                    int index = accepedDefects.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                    accepedDefects.InsertRange(index, subList);
                }
            }
        }

        /// <summary>
        /// Mirror of AcceptDefectsInIgnoreZone: moves accepted defects inside the zone back to the
        /// parent's lists with the same block insert.
        /// </summary>
        public void RejectDefectsInIgnoreZone(nqUserIgnoreZone ignoreZone)
        {
            for (int lane = ignoreZone.LaneStart; lane <= ignoreZone.LaneStop; lane++)
            {
                nqListLaneError acceptedDefects = AcceptedDefects[lane];
                List<LaneError> subList = new List<LaneError>();
                subList.AddRange(acceptedDefects.Where(i => i.DefectPosition >= ignoreZone.Start && i.DefectPosition <= ignoreZone.Stop));
                if (subList.Count > 0)
                {
                    acceptedDefects.RemoveAll(t => subList.Contains(t));
                    nqListLaneError discardedDefects = Parent.Defects[lane];
                    double firstDefectPosition = subList.First().DefectPosition;
                    int index = discardedDefects.FindLastIndex(t => t.DefectPosition < firstDefectPosition) + 1;
                    discardedDefects.InsertRange(index, subList);
                }
            }
        }

        /// <summary>
        /// True when the accepted list for that lane holds a defect at exactly that position.
        /// </summary>
        public bool Contains(int internalLaneNumber, int defectEntryPosition)
        {
            return FindEntry(internalLaneNumber, defectEntryPosition) != null;
        }

        public LaneError FindEntry(int internalLaneNumber, int defectEntryPosition)
        {
            int lane = internalLaneNumber;
            // The int position is converted to double and compared with ==, so a defect at 12.0
            // matches 12, while one at 12.5 matches no int value.
            return AcceptedDefects[lane].FirstOrDefault(t => t.DefectPosition == defectEntryPosition);
        }

        /// <summary>
        /// Takes over aFrom's waste zones, lane states and accepted-defect lists by reference, so
        /// both objects share those instances afterwards; ignore zones and Parent keep this
        /// object's values.
        /// </summary>
        public void AssignData(DefectWorkflowData aFrom)
        {
           AssignData(aFrom.UserWasteZoneCollection, aFrom.UserLaneState, aFrom.AcceptedDefects);
        }

        /// <summary>
        /// The target fields are set by name through reflection, which also assigns the readonly
        /// ones. Renaming any of the three fields makes GetField return null, and SetValue then
        /// fails.
        /// </summary>
        private void AssignData(nqListUserWasteZone aFromUserWasteZoneCollection, nqLaneState[] aFromUserLaneState, nqListLaneError[] aFromAcceptedDefects)
        {
            typeof(DefectWorkflowData).GetField(name: "UserWasteZoneCollection", bindingAttr: BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(this, aFromUserWasteZoneCollection);
            typeof(DefectWorkflowData).GetField(name: "UserLaneState", bindingAttr: BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(this, aFromUserLaneState);
            typeof(DefectWorkflowData).GetField(name: "_acceptedDefects", bindingAttr: BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(this, aFromAcceptedDefects);
        }

        /// <summary>
        /// Leaves Parent null; the field initializers still build the empty containers.
        /// </summary>
        protected DefectWorkflowData()
        {
        }

        #region IBinaryAccess Members
        /// <summary>
        /// Reads in the order BinaryWrite writes: waste zones, lane count, lane-state string,
        /// accepted defects. aObjectVersion is not used.
        /// </summary>
        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            nqListUserWasteZone aFromUserWasteZoneCollection = io.BinaryRead(reader);
            // The stored lane count is read to keep the reader aligned; the array length comes
            // from the string's length instead.
            reader.ReadInt32();
            // Each character minus 48, the code of '0', gives one lane's flag value, undoing the
            // encoding in BinaryWrite.
            nqLaneState[] aFromUserLaneState = reader.ReadString().ToCharArray().Select(x => (nqLaneState)(x - 48)).ToArray();
            nqListLaneError[] aFromAcceptedDefects = io.BinaryRead(reader);

            AssignData(aFromUserWasteZoneCollection, aFromUserLaneState, aFromAcceptedDefects);

            //NOTE: not used in C# version but definition requires this.
            return _fixedStorageSize;
        }

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            // The order here is the stored format, so any change must be matched in BinaryRead.
            io.BinaryWrite(writer, UserWasteZoneCollection);
            writer.Write(UserLaneState.Length);
            // Each lane state becomes one character, 48 + value, so value 3 is written as '3' and
            // value 10 as ':'.
            string UserLaneString = new string(Array.ConvertAll(UserLaneState, x => (char)(48 + (int)x)));
            writer.Write(UserLaneString);
            io.BinaryWrite(writer, AcceptedDefects);

            //NOTE: not used in C# version but definition requires this.
            return _fixedStorageSize;
        }
        #endregion

        #region IBinaryBase MembersImplementation
        /// <summary>
        /// Always reports version 0; assigned values are dropped.
        /// </summary>
        short IBinaryBase.Version
        {
            get { return 0; }
            set { }
        }
        #endregion

        #region IBinaryBaseKnowsFixedSize MembersImplementation

        /// <summary>
        /// Reports a variable size; StorageSize then returns _fixedStorageSize.
        /// </summary>
        bool IBinaryBase.IsFixedSize
        {
            get { return false; }
        }
        int IBinaryBase.StorageSize
        {
            get { return _fixedStorageSize; }
        }
        #endregion

        /// <summary>
        /// Helper funktion for import. Imports complete defect workflow data.
        /// </summary>
        public static DefectWorkflowData LoadDefectsDataFromFile(string fullFilePath)
        {
            // Whatever extension the path has is replaced, so run.dat becomes run.wbp, and a path
            // without one gets .wbp added.
            fullFilePath = System.IO.Path.ChangeExtension(fullFilePath, ".wbp");
            return FileStream<DefectWorkflowData>.ReadFile(fullFilePath);
        }

        /// <summary>
        /// Stays -1; it is the value that BinaryRead, BinaryWrite and StorageSize report.
        /// </summary>
        private int _fixedStorageSize = -1;
    }
}

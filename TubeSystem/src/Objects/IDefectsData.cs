/*
 * Declares the read-only view of defect data: per-lane lists of disabled lanes, defects, track
 * events and waste, a web-wide waste list, bookmarks, machine counters filled through out
 * parameters, and update masks.
 */
using TubeSystem.StateManager.Production;
using TubeInterop;
using System.Xml.Serialization;
using TubeStorage;
using System.Diagnostics.Eventing;

namespace TubeSystem.Objects
{
    /// <summary>
    /// Undecided shares the value of Unknown, so both names compare equal and
    /// default(DefectAcceptedState) is Unknown.
    /// </summary>
    public enum DefectAcceptedState
    {
        Unknown,
        Accepted,
        NotAccepted,
        Wasted,
        Undecided = Unknown
    }

    public interface IDefectsData
    {
        nqListLaneDisabled[] LaneOffOn { get; }
        nqListLaneError[] Defects { get; }

        nqListLaneError[] TrackEvents { get; }
        nqListLaneWaste[] LaneWaste { get; }
        nqListLaneWaste WebWaste { get; }
        void GetAllMachineCounters(
            out bool 								machineStopped,
            out ProductionStateId 					aCurrentProductionState,
            out int 								aClearCounter,
            out double 								aPosition,
            out int 								aRepeatCounterTotal,
            out int 								aLabelCounterTotal,
            out int 								aGoodLabelCounterTotal,
            out int 								aDefectiveLabelCounterTotal,
            out int 								aGoodRepeatCounterTotal,
            out int 								aDefectiveRepeatCounterTotal);
        /// <summary>
        /// Each of the four collections has its own long mask, and all four are returned together
        /// in one call.
        /// </summary>
        void GetUpdateMasks(
            out long aDefectsUpdateMask,
            out long aTrackEventsUpdateMask,
            out long aLaneWasteUpdateMask, 
            out long aLaneOffOnUpdateMask);

        nqDefectBookmarksData Bookmarks { get; }
    }
}

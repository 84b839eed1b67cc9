using System;

using AuxiliaryFunctions;

namespace TubeRollHistory
{
    /// <summary>
    /// Type of what is solid in a nqRollDefectMatrix
    /// </summary>
    public enum nqRollDefectTypes
    {
        /// <summary>
        /// Field is marked with inspection disabled
        /// </summary>
        InspectionDisabled,

        /// <summary>
        /// Field is marked with lane disabled
        /// </summary>
        LaneDisabled,

        /// <summary>
        /// Label line requested but not yet existent
        /// </summary>
        InvalidLabelLineRequested,

        /// <summary>
        /// Field is marked with no defect
        /// </summary>
        NoDefect,

        /// <summary>
        /// Field is marked with defect
        /// </summary>
        Defect
    }

    /// <summary>
    /// States a roll history can be in.
    /// </summary>
    public enum nqRollHistoryVersion
    {
        rdvActive,
        rdvInactive,
        rdvCopy,
        // The names TubeScan passes for its reports: the finished roll's report reads the
        // inactive history, a report during the roll reads a copy of the active one.
        V2_0 = rdvInactive,
        RollHistoryVersion2 = rdvCopy
    }

    /// <summary>
    /// A run of consecutive label lines, Start to Stop inclusive.
    /// </summary>
    public struct nqRollInterval
    {
        public int Start { get; set; }
        public int Stop { get; set; }

        public int Length
        {
            get { return Stop - Start + 1; }
            set { Stop = Start + value - 1; }
        }
    }

    /// <summary>
    /// Result and error code for one measurement zone of a repeat.
    /// </summary>
    public struct nqRollMeasurementDefect
    {
        public double Result;
        public int ErrorCode;
    }

}

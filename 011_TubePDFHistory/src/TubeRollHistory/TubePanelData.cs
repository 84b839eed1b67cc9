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
        rdvCopy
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

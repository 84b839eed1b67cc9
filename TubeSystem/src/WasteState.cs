using System;

namespace TubeSystem
{
    /// <summary>
    /// Flags: states combine, e.g. Waste | Start = 6.
    /// </summary>
    [Flags]
    public enum WasteState
    {
        None = 0,
        Error = 1,
        Waste = 2,
        Start = 4,
        Sample = 8,
        Stop = 16,
        // The names TubeScan and the defect file use, on the states WasteStateCalculation produces:
        Detected = Error,               // a defect is recorded (TubeScan's non-automatic mode)
        ManualWaste = Waste,            // a lane in waste without a defect of its own
        PrecautionaryArea = Waste,      // lanes in waste whose defects are recorded (automatic mode)
        UserPrecautionaryArea = Waste,
        InWasteMode = Waste,            // the defect file: a lane only in waste has its defect pixels not counted
        WasteFlag = Waste,              // the defect file: a blob over lanes in waste is waste
        TubeSizeChangedFlag = Start,    // the defect file: ... unless the waste range only just started
    }
}

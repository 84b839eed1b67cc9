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
        Detected = 32,
        ManualWaste = 64,
        PrecautionaryArea = 128,
        UserPrecautionaryArea = 256,
        InWasteMode = 512,
        WasteFlag = 1024,
        TubeSizeChangedFlag = 2048,
    }
}

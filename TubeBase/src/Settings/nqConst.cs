using System;

namespace TubeBase
{
    /// <summary>
    /// Fixed values of the program.
    /// </summary>
    public static class nqConst
    {
        /// <summary>
        /// How often the strobe window looks whether the blinking defect image is to be shown or
        /// hidden.
        /// </summary>
        public static readonly TimeSpan StrobeWindowDefectImageBlinkingDispatcherTimerInterval = TimeSpan.FromMilliseconds(50);
    }

    /// <summary>
    /// What the jobs window asks for.
    /// </summary>
    public enum nqJobUpdateMode
    {
        umJobLoad,
        umJobSave
    }
}

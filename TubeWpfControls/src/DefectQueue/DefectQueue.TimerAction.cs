using System;

namespace TubeWpfControls.DefectQueue
{
    /// <summary>
    /// Flags: several actions can be queued in one timer tick, so each value must be a distinct
    /// power of two.
    /// </summary>
    [FlagsAttribute]
    enum TimerAction
    {
        doNothing = 0,  // nothing to do
        updateDefectControl = 1,  // update defect control to new defect
        resetDefectControl = 2,  // clear the defect control for e.g. changed product
        selectRepeat = 4,  // select a repeat, i.e. a (sub)set of defects that belong together
        changeRepeatLength = 8,  // change repeat length
        showNearestDefectImage = 0x10,  // show nearest available image
        selectNextDefect = 0x20,  // select next defect in queue
        selectPreviousDefect = 0x40,  // select previous defect in queue
        /// <summary>
        /// Next free bit is 0x100.
        /// </summary>
        changeTargetPosition = 0x80,  // the user wants to select a defect somewhere in the roll 
    }


}

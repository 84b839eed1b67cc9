/*
 * Supplies a fixed set of defect-queue settings through IDefectQueueSystemSettings. The
 * constructor fills most values, and every property is a plain auto-property that callers may
 * overwrite. Colors are given either as named colors or as "r,g,b" strings, two of the forms
 * RgbColorConverter parses. The last window position is not set here, so it starts at zero.
 */
using TubeContracts;
using TubeBase;
using TubeContracts.Configuration;

namespace TubeWpfControls.DefectQueue.Settings
{
    public class nqWPFDefectQueueTestSettings : IDefectQueueSystemSettings
    {
        public nqWPFDefectQueueTestSettings()
        {
            RepeatColor = "181,230,255";
            DefectColorWithinTargetDistance = "Red";
            DefectColorOutsideTargetDistance = "Orange";
            TargetPositionColor = "Green";
            BackgroundColor = "255,255,255";
            SelectedColor = "Green";
            DirectionArrowColor = "36,130,219";
            VisibleWebRange = 8600;
            RepeatLength = 100;
            CurrentCameraToTarget = 5000;

            // The orientation is stored as an int to fit the interface; the window and the
            // converters cast it back to nqOrientationIndex.
            OrientationIndex = (int)nqOrientationIndex.a0;

            ControlLengthInWebDirection = 1000;
            ControlLengthInLateralDirection = 80;

            IntervalInMs = 500;
            FineMovementThreshold = 2;

            UsePlacementQueue = true;
            MaxRepeats = 2000;
        }
        public string RepeatColor { get; set; }
        public string DefectColorWithinTargetDistance { get; set; }
        public string DefectColorOutsideTargetDistance { get; set; }
        public string TargetPositionColor { get; set; }
        public string BackgroundColor { get; set; }
        public string SelectedColor { get; set; }
        public string DirectionArrowColor { get; set; }
        public double VisibleWebRange { get; set; }
        public double RepeatLength { get; set; }
        public double CurrentCameraToTarget { get; set; }
        public int OrientationIndex { get; set; }
        public int ControlLengthInWebDirection { get; set; }
        public int ControlLengthInLateralDirection { get; set; }
        public int IntervalInMs { get; set; }
        /// <summary>
        /// Starts at 0, so the window first opens at 0,0; the window then writes its position back
        /// here whenever it moves while not minimized.
        /// </summary>
        public int LastWindowPosLeft { get; set; }
        public int LastWindowPosTop { get; set; }
        public int FineMovementThreshold { get; set; }
        public bool UsePlacementQueue { get; set; }
        public int MaxRepeats { get; set; }
  }
}

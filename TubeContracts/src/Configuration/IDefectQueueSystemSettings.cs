/*
 * Settings contract for a defect queue display. It covers the colours as strings, the last window
 * position, a timer interval, the visible web range, control lengths, movement and repeat limits,
 * and whether a placement queue is used. Most members have setters, but RepeatLength and
 * CurrentCameraToTarget only have getters, so consumers can read them but not change them through
 * this interface.
 */
namespace TubeContracts.Configuration
{
    public interface IDefectQueueSystemSettings
    {
        string RepeatColor { get; set; }
        string DefectColorWithinTargetDistance { get; set; }
        string DefectColorOutsideTargetDistance { get; set; }
        string TargetPositionColor { get; set; }
        string BackgroundColor { get; set; }
        string SelectedColor { get; set; }

        string DirectionArrowColor { get; set; }
        /// <summary>
        /// Left and top together hold the last window position on screen.
        /// </summary>
        int LastWindowPosLeft { get; set; }

        int LastWindowPosTop { get; set; }
        int IntervalInMs { get; set; }

        /// <summary>
        /// in Meter
        /// </summary>
        double VisibleWebRange { get; set; }

        /// <summary>
        /// in Millimeter
        /// </summary>
        double RepeatLength { get; }

        double CurrentCameraToTarget { get; }

        /// <summary>
        /// Pan and Scrolling direction
        /// </summary>
        int OrientationIndex { get; set; }

        /// <summary>
        /// in Webdirection
        /// </summary>
        int ControlLengthInWebDirection { get; set; }

        int ControlLengthInLateralDirection { get; set; }

        int FineMovementThreshold { get; set; }
        bool UsePlacementQueue { get; set; }
        int MaxRepeats { get; set; }
    }
}

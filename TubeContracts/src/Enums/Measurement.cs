using TubeContracts.Enums;

namespace TubeContracts.Enums
{
    public enum MeasurementOrientation
    {
        /// <summary>
        /// Vertical = standard measurement direction = sprocket direction
        /// </summary>
        Vertical,
        Horizontal
    }

    public enum MeasurementFailure
    {
        Success = 0,
        OutOfTolerance,
        /// <summary>
        /// Success is pinned to 0 so that a default value means no failure.
        /// </summary>
        PatnerEdgesNotFound,
        EdgesNotFound,
        Incomplete
    }
}

/*
 * Method for locating an edge precisely in a gray-value profile, by centroid or by inflection
 * point; referenced by IDistanceMonitoringConfiguration.
 */
namespace TubeContracts.Enums
{
    public enum GrayValueProfilePreciseEdgeDetectionMethod
    {
        Centroid,
        InflectionPoint
    }
}

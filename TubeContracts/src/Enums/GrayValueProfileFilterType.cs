/*
 * Smoothing filter for a gray-value profile, either none, Gauss or average; referenced by
 * IDistanceMonitoringConfiguration.FilterType.
 */
namespace TubeContracts.Enums
{
    public enum GrayValueProfileFilterType
    {
        None,
        Gauss,
        Average
    }
}

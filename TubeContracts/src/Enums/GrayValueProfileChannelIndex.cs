/*
 * Selects the colour channel, or gray, that a gray-value profile is read from; used by
 * IDistanceMonitoringConfiguration.ColorChannel.
 */
namespace TubeContracts.Enums
{
    public enum GrayValueProfileChannelIndex
    {
        Gray,
        Red,
        Green,
        Blue
    }
}

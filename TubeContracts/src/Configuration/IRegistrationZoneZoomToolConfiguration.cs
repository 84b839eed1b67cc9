/*
 * Read-only settings for a registration zone zoom tool; the zone is a WPF Rect given in image
 * pixels.
 */
using System.Windows;

namespace TubeContracts.Configuration
{
    public interface IRegistrationZoneZoomToolConfiguration
    {
        int ZoneToBorderDistanceInImagePixel { get; }
        int WindowSize { get; }
        Rect RegistrationZoneInImagePixel { get; }
    }
}

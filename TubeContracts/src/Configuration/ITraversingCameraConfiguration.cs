/*
 * Configuration covering a stripe camera and a traversing camera. It gives their resolutions,
 * image sizes, the registration area, repeat height and count, rotation and position-swap flags,
 * and the AOI zoom state. The repeat height is offered both as a rounded int and as a double. Only
 * the rotation toggle index and the three AOI zoom values have setters; everything else is
 * read-only.
 */
using System.Drawing;
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    public interface ITraversingCameraConfiguration
    {
        double StripeCameraResolution { get; }
        double TraversingCameraResolution { get; }
        Size CylinderImageSize { get; }
        Rectangle TraversingCameraRegistrationArea { get; }
        int StripeCameraRepeatHeightRounded { get; }
        double StripeCameraRepeatHeightDouble { get; }
        int TraversingCameraImageWidth { get; }
        int TraversingCameraImageHeight { get; }
        int NumberOfRepeats { get; }


        /// <summary>
        /// Rotation4 values can be combined with Rotation4Extensions.Add and turned into degrees
        /// with ToDegrees.
        /// </summary>
        Rotation4 DefaultImageRotation { get; }

        int ImageRotationToggleIndex { get; set; }

        bool InverseRepeatCountLogic { get; }
        byte ProcessingAreaAlpha { get; }
        double ProcessingAreaOpacity { get; }

        bool IsLateralImageRotation { get; }

        double AoiZoomFactor { get; set; }

        double AoiZoomLeft { get; set; }

        double AoiZoomTop { get; set; }

        bool SwapXPosition { get; }

        bool SwapYPosition { get; }

        double StepperMotorResolution { get; }

        int ReferenceImageWidth { get; }
    }
}

using System;
using System.Drawing;
using System.Xml.Serialization;

using TubeContracts.Configuration;
using TubeHardware.StepperMotor.Parameters;

namespace TubeBase
{
    /// <summary>
    /// The traversing camera: its image and the stabilisation of it, the window that shows it,
    /// the sync LEDs it reads and the motor that moves it.
    /// </summary>
    public class nqSystemSettingTraversingCamera
    {
        public nqCameraImage CameraImage = new nqCameraImage();
        public nqViewWindow ViewWindow = new nqViewWindow();
        public nqUserInterface UserInterface = new nqUserInterface();
        public nqSyncLeds SyncLeds = new nqSyncLeds();
        public nqStepperMotorConfiguration StepperMotor = new nqStepperMotorConfiguration();

        /// <summary>
        /// The traversing camera's image; the camera initialisation writes its size.
        /// </summary>
        public class nqCameraImage
        {
            public nqBayerFilter BayerFilter = new nqBayerFilter();
            public int ColorSaturationU;
            public int ColorSaturationV;
            public int ImageWidth;
            public int ImageHeight;
            /// <summary>
            /// Millimetres per pixel.
            /// </summary>
            public double Resolution_mm = 0.05;
            public bool UseBlockingApproachForCylinderImageCopy;
            public nqStabilization Stabilization = new nqStabilization();
        }

        /// <summary>
        /// How the traversing camera's images are registered on each other: in a band of
        /// columns, found in a search area around the image's midpoint.
        /// </summary>
        public class nqStabilization
        {
            public bool AllowDynamicCalculationOfYRegistrationZone;
            public bool DynamicXOffsetCalculationMethodAveragingEnabled;
            public bool AveragingOptimizeXPosition;
            public double AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage = 10;
            public double AveragingSimilarityThreshold = 0.8;
            public int AveragingGridElementWidth = 64;
            public int AveragingGridElementHeight = 64;
            public double MinRegistrationQuality = 0.5;
            public int NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage = 3;
            /// <summary>
            /// The band of columns registered on, its first column as configured, and the one the
            /// camera thread found in the reference image (negative: none).
            /// </summary>
            public int FirstStaticColumn;
            [XmlIgnore]
            public int FirstDynamicColumn = -1;
            public int NumberOfColumns = 100;
            public int ReferencePatternHeight = 32;
            public int SearchWindowHeight = 128;
            public nqMargin SkipMargin = new nqMargin();
            public nqSearchAreaParameters SearchAreaParameters = new nqSearchAreaParameters();

            public int FirstColumn
            {
                get { return AllowDynamicCalculationOfYRegistrationZone && FirstDynamicColumn >= 0 ? FirstDynamicColumn : FirstStaticColumn; }
            }

            public Rectangle RegistrationArea
            {
                get { return new Rectangle(FirstColumn, 0, NumberOfColumns, SearchWindowHeight); }
            }
        }

        /// <summary>
        /// Pixels left out at each edge.
        /// </summary>
        public class nqMargin
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        /// <summary>
        /// How far the search area reaches from the image's midpoint to each side.
        /// </summary>
        public class nqSearchAreaParameters
        {
            public int LeftFromMidpointPx = 200;
            public int RightFromMidpointPx = 200;
        }

        /// <summary>
        /// The window that shows the traversing camera's image: where, how large (ViewZoom) and
        /// how far the shown area is zoomed into the image (AoiZoom, around ZoomCenterX/Y in image
        /// pixels).
        /// </summary>
        public class nqViewWindow
        {
            public bool ViewEnabled = true;
            public double ViewLocationX;
            public double ViewLocationY;
            public double ViewZoom = 0.5;
            public double AoiZoom = 0.5;
            public double ZoomCenterX;
            public double ZoomCenterY;
            public double MaxFps = 10;

            /// <summary>
            /// The shown area is a part of the image.
            /// </summary>
            public bool CanZoomOut
            {
                get { return AoiZoom > ViewZoom; }
            }

            public int ZoomWidth
            {
                get { return (int)Math.Round(Image.ImageWidth * ViewZoom / AoiZoom); }
            }

            public int ZoomHeight
            {
                get { return (int)Math.Round(Image.ImageHeight * ViewZoom / AoiZoom); }
            }

            public int ZoomLeft
            {
                get { return Clamp(ZoomCenterX - ZoomWidth / 2.0, Image.ImageWidth - ZoomWidth); }
            }

            public int ZoomTop
            {
                get { return Clamp(ZoomCenterY - ZoomHeight / 2.0, Image.ImageHeight - ZoomHeight); }
            }

            private static nqCameraImage Image
            {
                get { return GD.SystemSettings.TraversingCameraConfiguration.CameraImage; }
            }

            private static int Clamp(double value, int max)
            {
                return (int)Math.Round(Math.Max(0, Math.Min(value, max)));
            }
        }

        public class nqUserInterface
        {
            public double ProcessingAreaTransparencyPercentage = 50;
            /// <summary>
            /// The rotation (Rotation4) the user toggled the image to.
            /// </summary>
            public int RotationToggleIndex;
            public int ReferenceSequenceUpdateTimerIntervalInSeconds = 5;
        }

        /// <summary>
        /// Where the sync LEDs appear in the image and how bright a lit one is.
        /// </summary>
        public class nqSyncLeds
        {
            public int LedX;
            public int LedY;
            public int BrightnessThreshold = 128;
        }
    }

    /// <summary>
    /// The motor that moves the traversing camera, as the camera thread (nqIStepperMotorParameters)
    /// and the motion code (IStepperMotorConfiguration) take it.
    /// </summary>
    public class nqStepperMotorConfiguration : IStepperMotorConfiguration, nqIStepperMotorParameters
    {
        public int SafetyDistanceFromLimitsInSteps { get; set; } = 50;
        /// <summary>
        /// Millimetres per step, and the length of the travel in steps.
        /// </summary>
        public double TraverseResolution_mm { get; set; } = 0.01;
        public short MaxPositionX { get; set; } = 30000;
        public nqStallDetectionParameters StallParameters { get; set; } = new nqStallDetectionParameters();
        public nqMotorMovementParameters MotorParameters { get; set; } = new nqMotorMovementParameters();

        nqIStallDetectionParameters nqIStepperMotorParameters.StallParameters
        {
            get { return StallParameters; }
        }

        nqIMotorMovementParameters nqIStepperMotorParameters.MotorParameters
        {
            get { return MotorParameters; }
        }
    }

    /// <summary>
    /// Driver values of normal moves (currents, velocities, acceleration: one nibble each).
    /// </summary>
    public class nqMotorMovementParameters : nqIMotorMovementParameters
    {
        public int Irun_Forward { get; set; } = 8;
        public int Ihold_Forward { get; set; } = 2;
        public int Vmax_Forward { get; set; } = 8;
        public int Vmin_Forward { get; set; } = 2;
        public int Acc_Forward { get; set; } = 4;
        public int AccShape_Forward { get; set; }
        public int Irun_Reverse { get; set; } = 8;
        public int Ihold_Reverse { get; set; } = 2;
        public int Vmax_Reverse { get; set; } = 8;
        public int Vmin_Reverse { get; set; } = 2;
        public int Acc_Reverse { get; set; } = 4;
        public int AccShape_Reverse { get; set; }
    }

    /// <summary>
    /// Driver values of the moves that find the ends of the travel by stall detection.
    /// </summary>
    public class nqStallDetectionParameters : nqMotorMovementParameters, nqIStallDetectionParameters
    {
        public int AbsThr_Forward { get; set; } = 4;
        public int DelThr_Forward { get; set; } = 2;
        public int FS2StallEN_Forward { get; set; } = 1;
        public int AbsThr_Reverse { get; set; } = 4;
        public int DelThr_Reverse { get; set; } = 2;
        public int FS2StallEN_Reverse { get; set; } = 1;
    }
}

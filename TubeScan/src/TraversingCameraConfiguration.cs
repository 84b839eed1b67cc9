/*
 * Exposes the traversing camera's settings, and values derived from them, through one shared
 * instance that implements ITraversingCameraConfiguration. Every property reads the global
 * settings when it is called and keeps no copy, so a settings change shows up on the next read.
 * Sizes and rectangles are built from the raw width, height and column settings. Orientation flags
 * are combined from the mirror and rotation settings. The rotation toggle index and the zoom
 * values write straight back into the settings.
 */
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeControls;
using TubeHardware;
using TubeLog;
using TubeSystem;
using TubeSystem.StateManager.Production;
using TubeUtilities;
using ImageUI;

namespace TubeScan
{
    public class TraversingCameraConfiguration
        : ITraversingCameraConfiguration
    {
        #region singleton

        /// <summary>
        /// Created lazily on the first read of Instance and reused after that.
        /// </summary>
        private static TraversingCameraConfiguration instance;

        public static TraversingCameraConfiguration Instance
        {
            get
            {
                if (instance == null)
                    instance = new TraversingCameraConfiguration();
                return instance;
            }
        }

        public TraversingCameraConfiguration()
        {

        }

        #endregion

        #region calculated settings

        public double StripeCameraResolution
        {
            get
            {
                return GD.Settings.CameraResolution_mm;
            }
        }
        public double TraversingCameraResolution
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Resolution_mm;
            }
        }

        public int TraversingCameraImageWidth
        {
            get
            {
                return GD.Settings.mSystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
            }
        }
        public int TraversingCameraImageHeight
        {
            get
            {
                return GD.Settings.mSystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;
            }
        }

        public System.Drawing.Size TraversingCameraImageSize
        {
            get
            {
                return new System.Drawing.Size(TraversingCameraImageWidth, TraversingCameraImageHeight);
            }
        }
        public Rectangle TraversingCameraImageRectangle
        {
            get
            {
                // A default Point is (0, 0), so the rectangle covers the whole image from its
                // top-left corner.
                return new Rectangle(new System.Drawing.Point(), TraversingCameraImageSize);
            }
        }
        /// <summary>
        /// Each dimension goes through a Transposer built from the traversing camera resolution
        /// first and the stripe camera resolution second, so the size is expressed in stripe camera
        /// pixels rather than traversing camera pixels.
        /// </summary>
        public System.Drawing.Size TraversingCameraImageSizeInReferenceImageCoordinates
        {
            get
            {
                Transposer transposer = new Transposer(new Resolution(TraversingCameraResolution), new Resolution(StripeCameraResolution));
                int width = transposer.Convert(TraversingCameraImageWidth);
                int height = transposer.Convert(TraversingCameraImageHeight);
                return new System.Drawing.Size(width, height);
            }
        }

        /// <summary>
        /// A vertical band of the traversing image that starts at the stabilization FirstColumn,
        /// spans NumberOfColumns columns and always covers the full height from row 0; for example,
        /// FirstColumn 100 and 50 columns on a 480-line image give (100, 0, 50, 480).
        /// </summary>
        public Rectangle TraversingCameraRegistrationArea
        {
            get
            {
                return new Rectangle(
                    GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn,
                    0,
                    GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns, 
                    TraversingCameraImageHeight);
            }
        }
        public int TraversingCameraImageCenterX
        {
            get
            {
                return GD.Settings.TraversingCameraImagePositionCenterX;
            }
        }

        /// <summary>
        /// Each true flag flips the result, so the swap holds when an odd number of the three
        /// settings are on; mirroring with a rotated live image gives false because the two cancel
        /// out.
        /// </summary>
        public bool SwapXPosition
        {
            get
            {
                bool temp = GD.Settings.MirrorLeftRight;
                temp ^= GD.Settings.RotateLiveImage; // bug 10294
                temp ^= GD.Settings.WebViewingSetting.TraversingCameraOppositeXOrientations; // During topside live view, we need to reverse the surface_left/right view.
                return temp;
            }
        }
        /// <summary>
        /// Only the live image rotation decides the vertical swap, and DefaultImageRotation and
        /// InverseRepeatCountLogic both follow from it.
        /// </summary>
        public bool SwapYPosition
        {
            get
            {
                bool temp = GD.Settings.RotateLiveImage;
                return temp;
            }
        }

        public int StripeCameraRepeatHeightRounded
        {
            get
            {
                return GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt;
            }
        }
        /// <summary>
        /// Unrounded counterpart of StripeCameraRepeatHeightRounded; both come from the corrected
        /// label repeat height in lines.
        /// </summary>
        public double StripeCameraRepeatHeightDouble
        {
            get
            {
                return GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesDouble;
            }
        }
        public int ReferenceImageSequenceHeight
        {
            get
            {
                return GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded;
            }
        }
        public int ReferenceImageWidth
        {
            get
            {
                return GD.Settings.StripeWidthTotalNumberOfUsedPixels;
            }
        }
        /// <summary>
        /// Width is the number of used stripe pixels, and height is the rounded distance between
        /// reference images in stripe camera lines.
        /// </summary>
        public System.Drawing.Size CylinderImageSize
        {
            get
            {
                return new System.Drawing.Size(ReferenceImageWidth, ReferenceImageSequenceHeight);
            }
        }

        public int NumberOfRepeats
        {
            get
            {
                return GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder;
            }
        }

        /// <summary>
        /// The opacity scaled to a byte; a transparency of 25 % gives opacity 0.75 and an alpha of
        /// 191, because the cast truncates 191.25.
        /// </summary>
        public byte ProcessingAreaAlpha
        {
            get
            {
                return (byte)(this.ProcessingAreaOpacity * 255.0);
            }
        }

        /// <summary>
        /// Turns the transparency percentage into an opacity fraction: 0 % transparency gives 1.0
        /// (fully opaque) and 100 % gives 0.0.
        /// </summary>
        public double ProcessingAreaOpacity
        {
            get
            {
                return 1.0 - GD.SystemSettings.TraversingCameraConfiguration.UserInterface.ProcessingAreaTransparencyPercentage / 100.0;
            }
        }

        public double StepperMotorResolution
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm;
            }
        }

        public nqSystemSettingTraversingCamera.nqUserInterface UserInterface
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.UserInterface;
            }
        }

        /// <summary>
        /// Yields only Rotation180 or RotationNone, chosen by SwapYPosition.
        /// </summary>
        public TubeContracts.Enums.Rotation4 DefaultImageRotation
        {
            get { return this.SwapYPosition ? Rotation4.Rotation180 : Rotation4.RotationNone; }
        }

        /// <summary>
        /// Reads and writes the user-interface setting itself, so a change made here is seen by
        /// every other reader of that setting.
        /// </summary>
        public int ImageRotationToggleIndex
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.UserInterface.RotationToggleIndex;
            }
            set
            {
                GD.SystemSettings.TraversingCameraConfiguration.UserInterface.RotationToggleIndex = value;
            }
        }

        /// <summary>
        /// Since DefaultImageRotation yields only Rotation180 or RotationNone, this is true exactly
        /// when SwapYPosition is true, and the Rotation90 test never matches here.
        /// </summary>
        public bool InverseRepeatCountLogic
        {
            get
            {
                return this.DefaultImageRotation == Rotation4.Rotation90 || this.DefaultImageRotation == Rotation4.Rotation180;
            }
        }

        /// <summary>
        /// Uses the stored toggle index, cast directly to a Rotation4 value, rather than
        /// DefaultImageRotation.
        /// </summary>
        public bool IsLateralImageRotation
        {
            get
            {
                return ImageAreaTransformation.IsLateralImageRotation((Rotation4)this.ImageRotationToggleIndex);
            }
        }

        /// <summary>
        /// The stored AoiZoom is absolute, and this property exposes it relative to the view zoom:
        /// with ViewZoom 2 and AoiZoom 3 the getter gives 1.5, and setting 1.5 stores 3 again, so
        /// get and set round-trip.
        /// </summary>
        public double AoiZoomFactor
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom / GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom;
            }
            set
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom = value * GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom;
            }
        }

        /// <summary>
        /// Reads and writes the view window's zoom center X setting; AoiZoomTop does the same for
        /// center Y.
        /// </summary>
        public double AoiZoomLeft
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ZoomCenterX;
            }
            set
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ZoomCenterX = value;
            }
        }

        public double AoiZoomTop
        {
            get
            {
                return GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ZoomCenterY;
            }
            set
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ZoomCenterY = value;
            }
        }

        #endregion
    }
}

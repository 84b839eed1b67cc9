using TubeContracts.Configuration;

namespace TubeBase
{
    /// <summary>
    /// The grid the coarse inspection averages over (pixels, lines), and how many defective
    /// cells within the search radius make a defect.
    /// </summary>
    public class nqDefectInspectionSetting
    {
        public int GridX = 4;
        public int GridY = 4;
        public int SearchRadius = 2;
        public int DefectsInRadius = 2;
    }

    /// <summary>
    /// How much darker or lighter than the reference a pixel may be, per channel.
    /// </summary>
    public class nqLightInspectionSetting
    {
        public int LightToleranceRed = 30;
        public int LightToleranceGreen = 30;
        public int LightToleranceBlue = 30;
    }

    /// <summary>
    /// How far a pixel's colour may be from the reference's, per channel.
    /// </summary>
    public class nqColorInspectionSetting
    {
        public int ColorToleranceRed = 30;
        public int ColorToleranceGreen = 30;
        public int ColorToleranceBlue = 30;
    }

    /// <summary>
    /// The blob sizes the fine inspection reports as a defect, for one kind of zone.
    /// </summary>
    public class nqHRDefectInspectionSetting : IHRDefectInspectionRecipe
    {
        public int MinWidth { get; set; } = 3;
        public int MinHeight { get; set; } = 3;
        public int SplashLength { get; set; } = 10;
        public int SplashLengthX { get; set; } = 10;
        public int MinDensityInPercent { get; set; } = 50;
        /// <summary>
        /// Width and height must both reach their minimum (the primary setting's value is used
        /// for every zone).
        /// </summary>
        public bool CoupledFiltering { get; set; }

        /// <summary>
        /// The recipes have no values of their own: every key resets to the same defaults.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            var defaults = new nqHRDefectInspectionSetting();
            MinWidth = defaults.MinWidth;
            MinHeight = defaults.MinHeight;
            SplashLength = defaults.SplashLength;
            SplashLengthX = defaults.SplashLengthX;
            MinDensityInPercent = defaults.MinDensityInPercent;
        }
    }

    /// <summary>
    /// The sharpening of the live image (shader width and amount at zoom 1).
    /// </summary>
    public class nqSharpenVisualSetting
    {
        public double Width = 1;
        public double Amount = 0;
    }

    /// <summary>
    /// How the web is seen: the stripe cameras' mirrors and rotation, the encoder direction, and
    /// the traversing camera's mirrors and the directions of its axes against the stripe image.
    /// </summary>
    public class nqWebViewingSetting
    {
        public bool MirrorLeftRight;
        public bool MirrorUpDown;
        public bool RotateLiveImage;
        public bool InvertEncoderDirection;
        public bool TraversingCameraMirrorLeftRight;
        public bool TraversingCameraMirrorUpDown;
        public bool TraversingCameraOppositeXOrientations;
        public bool TraversingCameraOppositeYOrientations;
    }

    /// <summary>
    /// The enhancement of the shown defects in production (no settings of its own yet).
    /// </summary>
    public class nqVisualDefectEnhancement
    {
    }
}

namespace TubeScan.Properties
{
    /// <summary>
    /// The program's images and icon from Resources.resx (blank placeholders for the missing art).
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("TubeScan.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        private static global::System.Drawing.Bitmap GetBitmap(string name)
        {
            return (global::System.Drawing.Bitmap)ResourceManager.GetObject(name, Culture);
        }

        internal static global::System.Drawing.Icon TubeScan_48x48
        {
            get { return (global::System.Drawing.Icon)ResourceManager.GetObject("TubeScan_48x48", Culture); }
        }

        internal static global::System.Drawing.Bitmap EagleViewBackground { get { return GetBitmap("EagleViewBackground"); } }
        internal static global::System.Drawing.Bitmap LED_gray { get { return GetBitmap("LED_gray"); } }
        internal static global::System.Drawing.Bitmap LED_green { get { return GetBitmap("LED_green"); } }
        internal static global::System.Drawing.Bitmap LED_red { get { return GetBitmap("LED_red"); } }
        internal static global::System.Drawing.Bitmap butCalibImages { get { return GetBitmap("butCalibImages"); } }
        internal static global::System.Drawing.Bitmap butCalibImagesOK_PNG { get { return GetBitmap("butCalibImagesOK_PNG"); } }
        internal static global::System.Drawing.Bitmap butDownSlow { get { return GetBitmap("butDownSlow"); } }
        internal static global::System.Drawing.Bitmap butEVCalibOff { get { return GetBitmap("butEVCalibOff"); } }
        internal static global::System.Drawing.Bitmap butEVCalibOn { get { return GetBitmap("butEVCalibOn"); } }
        internal static global::System.Drawing.Bitmap butEagleView { get { return GetBitmap("butEagleView"); } }
        internal static global::System.Drawing.Bitmap butEmpty40x40 { get { return GetBitmap("butEmpty40x40"); } }
        internal static global::System.Drawing.Bitmap butHideRollMap { get { return GetBitmap("butHideRollMap"); } }
        internal static global::System.Drawing.Bitmap butHideVideo { get { return GetBitmap("butHideVideo"); } }
        internal static global::System.Drawing.Bitmap butLaneBoundary { get { return GetBitmap("butLaneBoundary"); } }
        internal static global::System.Drawing.Bitmap butQLink { get { return GetBitmap("butQLink"); } }
        internal static global::System.Drawing.Bitmap butRecipes { get { return GetBitmap("butRecipes"); } }
        internal static global::System.Drawing.Bitmap butReference { get { return GetBitmap("butReference"); } }
        internal static global::System.Drawing.Bitmap butReportManager { get { return GetBitmap("butReportManager"); } }
        internal static global::System.Drawing.Bitmap butShowRollMap { get { return GetBitmap("butShowRollMap"); } }
        internal static global::System.Drawing.Bitmap butShowVideo { get { return GetBitmap("butShowVideo"); } }
        internal static global::System.Drawing.Bitmap butSyncOff { get { return GetBitmap("butSyncOff"); } }
        internal static global::System.Drawing.Bitmap butSyncOn { get { return GetBitmap("butSyncOn"); } }
        internal static global::System.Drawing.Bitmap butTrackingOff { get { return GetBitmap("butTrackingOff"); } }
        internal static global::System.Drawing.Bitmap butTrackingOn { get { return GetBitmap("butTrackingOn"); } }
        internal static global::System.Drawing.Bitmap butUpSlow { get { return GetBitmap("butUpSlow"); } }
        internal static global::System.Drawing.Bitmap butZoom { get { return GetBitmap("butZoom"); } }
        internal static global::System.Drawing.Bitmap butZoomInSmall { get { return GetBitmap("butZoomInSmall"); } }
        internal static global::System.Drawing.Bitmap butZoomOutSmall { get { return GetBitmap("butZoomOutSmall"); } }
        internal static global::System.Drawing.Bitmap but_turnoff { get { return GetBitmap("but_turnoff"); } }
        internal static global::System.Drawing.Bitmap button_170x60 { get { return GetBitmap("button_170x60"); } }
        internal static global::System.Drawing.Bitmap button_50x30 { get { return GetBitmap("button_50x30"); } }
        internal static global::System.Drawing.Bitmap button_50x30red { get { return GetBitmap("button_50x30red"); } }
        internal static global::System.Drawing.Bitmap button_90x30 { get { return GetBitmap("button_90x30"); } }
        internal static global::System.Drawing.Bitmap button_Jobs { get { return GetBitmap("button_Jobs"); } }
        internal static global::System.Drawing.Bitmap button_Start { get { return GetBitmap("button_Start"); } }
        internal static global::System.Drawing.Bitmap button_Stop { get { return GetBitmap("button_Stop"); } }
        internal static global::System.Drawing.Bitmap button_label_off { get { return GetBitmap("button_label_off"); } }
        internal static global::System.Drawing.Bitmap button_label_on { get { return GetBitmap("button_label_on"); } }
        internal static global::System.Drawing.Bitmap button_ok { get { return GetBitmap("button_ok"); } }
        internal static global::System.Drawing.Bitmap button_setup { get { return GetBitmap("button_setup"); } }
        internal static global::System.Drawing.Bitmap panelMonitor { get { return GetBitmap("panelMonitor"); } }
        internal static global::System.Drawing.Bitmap pnlControlsWithBar { get { return GetBitmap("pnlControlsWithBar"); } }
    }
}

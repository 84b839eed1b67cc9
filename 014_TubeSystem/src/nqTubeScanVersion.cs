namespace TubeSystem
{
    /// <summary>
    /// The program version as compiled into the build.
    /// </summary>
    public static class nqTubeScanVersion
    {
        public static string TubeScanAssemblyVersion
        {
            get { return TubeScanVersionStruct.TubeScanVersion + TubeScanVersionStruct.TubeScanVersionExtension; }
        }

        /// <summary>
        /// The cameras of this version stamp every image with their own clock, so the camera
        /// thread can tell missed triggers from the spacing of the stamps.
        /// </summary>
        public static bool HasHardwareCameraTimer
        {
            get { return true; }
        }
    }
}

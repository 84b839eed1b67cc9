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
    }
}

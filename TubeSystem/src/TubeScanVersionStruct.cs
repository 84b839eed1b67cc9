using System.Drawing.Imaging;
using System.Windows.Forms;
using TubeInterop;

internal struct TubeScanVersionStruct
{        
    /// <summary>
    /// Version string compiled into the build.
    /// </summary>
    internal const string TubeScanVersion = "6.0.19.88"; // <0.0.16.53>

    /// <summary>
    /// this suffix could be present on private builds, it is empty by default
    /// </summary>
    internal const string TubeScanVersionExtension = ""; // <0.0.4.76>
}

namespace TubeSystem.Threads.CameraThreads.SmartCamera
{
    /// <summary>
    /// Stripe camera acquisition threads.
    /// </summary>
    public class nqStripeCameraThreadFactory : nqThreadFactory<nqStripeCameraThreadFactory>
    {
    }

    /// <summary>
    /// Traversing camera acquisition threads.
    /// </summary>
    public class nqTraverseCameraThreadFactory : nqThreadFactory<nqTraverseCameraThreadFactory>
    {
    }
}

namespace TubeSystem.Threads.DataProcessing
{
    /// <summary>
    /// Data processing threads.
    /// </summary>
    public class nqDataProcessingThreadFactory : nqThreadFactory<nqDataProcessingThreadFactory>
    {
    }
}

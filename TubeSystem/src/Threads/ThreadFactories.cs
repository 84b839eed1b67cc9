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

namespace TubeSystem
{
    /// <summary>
    /// Threads that build the fine inspection's min/max images and inspection zones from the reference.
    /// </summary>
    public class nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory<nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory>
    {
    }

    /// <summary>
    /// The same for the coarse inspection.
    /// </summary>
    public class nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory<nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory>
    {
    }

    /// <summary>
    /// Threads that stop the system's threads before a job is loaded.
    /// </summary>
    public class nqSystemResetThreadFactory : nqThreadFactory<nqSystemResetThreadFactory>
    {
    }

    /// <summary>
    /// Threads that stop the system's threads before the program closes.
    /// </summary>
    public class nqSystemThreadsTerminationThreadFactory : nqThreadFactory<nqSystemThreadsTerminationThreadFactory>
    {
    }
}

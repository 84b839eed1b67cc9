/*
 * Reports whether the stripe camera, traverse camera and data processing thread factories each
 * have at least one thread running, reading each factory's count anew on every access.
 */
using TubeSystem.Threads.CameraThreads.SmartCamera;
using TubeSystem.Threads.DataProcessing;

namespace TubeSystem
{
    public static class tsThreadWatchDog
    {
        #region Public Properties
        // Kamera

        public static bool IsStripeCameraThreadRunning
        {
            get { return nqStripeCameraThreadFactory.Instance.RunningThreadsCount > 0; }
        }

        public static bool IsTraverseCameraThreadRunning
        {
            get { return nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0; }
        }
        public static bool IsDataProcessingThreadRunning
        {
            get { return nqDataProcessingThreadFactory.Instance.RunningThreadsCount > 0; }
        }

        #endregion
    }
}

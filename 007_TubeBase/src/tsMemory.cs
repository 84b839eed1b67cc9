using System;

using Native;

namespace TubeBase
{
    /// <summary>
    /// The program's main memory, sized for the cameras: the ring of stripe images the stripe
    /// cameras fill side by side. The Current… sizes are those it was made for.
    /// </summary>
    public class tsMemory : IDisposable
    {
        public readonly int CurrentWidth;
        public readonly int CurrentHeight;
        public readonly int CurrentNumberOfCameras;
        public readonly int CurrentStripeWidthPerCamera;
        public readonly int CurrentCameraSensorHeightOfStripeCameras;
        public readonly int CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;
        public readonly int CurrentTraversingCameraImagesLength;
        public readonly int CurrentTraversingCameraImageWidth;
        public readonly int CurrentTraversingCameraImageHeight;

        /// <summary>
        /// requiredWidth pixels wide (all stripe cameras), and requiredHeight lines rounded up to a
        /// power of two, as a circular buffer needs.
        /// </summary>
        public readonly ExclusiveNativeBuffer StripedBitmapRingBuffer;

        public tsMemory(int requiredWidth, int requiredHeight, int anzCamera, int stripeWidthPerCamera, int cameraSensorHeight,
            int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength,
            int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            CurrentWidth = requiredWidth;
            CurrentHeight = requiredHeight;
            CurrentNumberOfCameras = anzCamera;
            CurrentStripeWidthPerCamera = stripeWidthPerCamera;
            CurrentCameraSensorHeightOfStripeCameras = cameraSensorHeight;
            CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines = maxDistanceBetweenTraversingCameraImages_StripeCameraLines;
            CurrentTraversingCameraImagesLength = traversingCameraImagesLength;
            CurrentTraversingCameraImageWidth = traversingCameraImageWidth;
            CurrentTraversingCameraImageHeight = traversingCameraImageHeight;

            int ringHeight = 1;
            while (ringHeight < requiredHeight)
                ringHeight <<= 1;
            StripedBitmapRingBuffer = new ExclusiveNativeBuffer(0, requiredWidth, ringHeight, true);
        }

        public void Dispose()
        {
            StripedBitmapRingBuffer.Dispose();
        }
    }
}

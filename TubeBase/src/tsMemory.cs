using System;
using System.Linq;
using System.Threading;

using TubeBase.Production;

using Native;
using TubeSystem;

namespace TubeBase
{
    /// <summary>
    /// The program's main memory, sized for the cameras and the longest repeat: the ring of stripe
    /// images the stripe cameras fill side by side, the reference with its copies, the inspection
    /// buffers (compact byte channels, four pixels a word, most with a shadow the next template is
    /// built in), the defect images of the roll map, the traversing camera's images and the white
    /// balance of each stripe camera. The Current… sizes are those it was made for.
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

        /// <summary>
        /// The reference: RepeatsInReferenceImage repeats from row 0, and the invisible extra lines
        /// before row 0 and after the last repeat.
        /// </summary>
        public readonly ExclusiveNativeBuffer mReference, mReferenceClone;
        public readonly ExclusiveNativeBuffer mReferenceImageSequence;
        public readonly ExclusiveNativeBuffer mSnapshot;

        public readonly tsDefectResult mDefectResult;
        /// <summary>
        /// The defect results of the repeats shown in the live view, one below the other.
        /// </summary>
        public readonly ExclusiveNativeBuffer mDefectResultZoom;
        public readonly ExclusiveNativeBufferGrRGBTuple mMinLiveGrRGB, mAvgLiveGrRGB;
        public readonly ExclusiveNativeBufferGrRGBTuple mMinRefGrRGB, mMinRefGrRGBShadow, mMaxRefGrRGB, mMaxRefGrRGBShadow;
        public readonly ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGB, mAvgRefGrRGBShadow, mMinRefGrRGBTmp, mMaxRefGrRGBTmp;
        public readonly ExclusiveNativeBuffer mFeatureMapByte, mFeatureMapByteShadow, mFeatureMapDWord, mFeatureMapDWordShadow;
        public readonly ExclusiveNativeBuffer mInspectionZones, mInspectionZonesShadow;
        public readonly ExclusiveNativeBuffer mPrimaryInspectionZonesByte, mPrimaryInspectionZonesByteShadow;
        public readonly ExclusiveNativeBuffer mSecondaryInspectionZonesByte, mSecondaryInspectionZonesByteShadow;
        public readonly ExclusiveNativeBuffer mMatrixInspectionZonesByte, mMatrixInspectionZonesByteShadow;
        public readonly ExclusiveNativeBuffer mLaneInfoByte, mLaneInfoByteShadow;
        /// <summary>
        /// Inspected pixels of each lane.
        /// </summary>
        public readonly int[] mLaneAreas = new int[nqSystemConst.MaxNoOfLanesForSIMDAlgorithms];
        public readonly int[] mLaneAreasShadow = new int[nqSystemConst.MaxNoOfLanesForSIMDAlgorithms];

        /// <summary>
        /// The defect picked in the roll map: its mask (one byte a pixel), image and reference.
        /// </summary>
        public readonly ExclusiveNativeBuffer mRollMapDefectMaskBuffer, mRollMapDefectImageBuffer, mRollMapDefectReferenceBuffer;
        public readonly RewinderImageBuffer mRewinderBuffers;

        public readonly ExclusiveNativeBuffer[] WhiteBalanceBuffer, WhiteBalanceShadowBuffer;

        public readonly ExclusiveNativeBuffer[] TraversingCameraImages;
        public readonly ReaderWriterLockSlim[] TraversingCameraImageReaderWriterLockSlims;
        public readonly ExclusiveNativeBuffer TraversingCameraReferenceImage;
        public readonly object TraversingCameraReferenceImageLock = new object();
        private ExclusiveNativeBuffer syncLedsOffImage, syncLedsOnImage;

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

            // The ring keeps the lines the live view may still show behind the camera (the lag it
            // allows), which are more than the data processing waits for.
            int laggingLines = GD.Production.LiveViewMaxLineLag(requiredHeight);
            int ringHeight = 1;
            while (ringHeight < laggingLines)
                ringHeight <<= 1;
            StripedBitmapRingBuffer = new ExclusiveNativeBuffer(0, requiredWidth, ringHeight, true);

            int extra = GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
            int referenceHeight = GD.SystemSettings.RepeatsInReferenceImage * requiredHeight;
            mReference = new ExclusiveNativeBuffer(1, requiredWidth, referenceHeight, extra);
            mReferenceClone = new ExclusiveNativeBuffer(2, requiredWidth, referenceHeight, extra);
            mReferenceImageSequence = new ExclusiveNativeBuffer(3, requiredWidth, maxDistanceBetweenTraversingCameraImages_StripeCameraLines);
            int visibleHeight = requiredHeight + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            mSnapshot = new ExclusiveNativeBuffer(4, requiredWidth, visibleHeight);

            // The maps hold the repeat with the visible extra lines before it, as the fine inspection writes them.
            int words = (requiredWidth + 3) / 4;
            Func<ExclusiveNativeBuffer> channel = () => new ExclusiveNativeBuffer(0, words, visibleHeight);
            Func<ExclusiveNativeBufferGrRGBTuple> tuple = () => new ExclusiveNativeBufferGrRGBTuple(channel(), channel(), channel(), channel());
            mDefectResult = new tsDefectResult(channel(), channel(), channel(), channel());
            mDefectResultZoom = new ExclusiveNativeBuffer(5, words, (GD.Production.NumberOfRepeatsToShowInLiveView + 1) * visibleHeight);
            mMinLiveGrRGB = tuple(); mAvgLiveGrRGB = tuple();
            mMinRefGrRGB = tuple(); mMinRefGrRGBShadow = tuple(); mMaxRefGrRGB = tuple(); mMaxRefGrRGBShadow = tuple();
            mAvgRefGrRGB = tuple(); mAvgRefGrRGBShadow = tuple(); mMinRefGrRGBTmp = tuple(); mMaxRefGrRGBTmp = tuple();
            mFeatureMapByte = channel(); mFeatureMapByteShadow = channel();
            mFeatureMapDWord = new ExclusiveNativeBuffer(6, requiredWidth, visibleHeight);
            mFeatureMapDWordShadow = new ExclusiveNativeBuffer(7, requiredWidth, visibleHeight);
            mInspectionZones = channel(); mInspectionZonesShadow = channel();
            mPrimaryInspectionZonesByte = channel(); mPrimaryInspectionZonesByteShadow = channel();
            mSecondaryInspectionZonesByte = channel(); mSecondaryInspectionZonesByteShadow = channel();
            mMatrixInspectionZonesByte = channel(); mMatrixInspectionZonesByteShadow = channel();
            mLaneInfoByte = channel(); mLaneInfoByteShadow = channel();

            mRollMapDefectMaskBuffer = new ExclusiveNativeBuffer(8, words, referenceHeight);
            mRollMapDefectImageBuffer = new ExclusiveNativeBuffer(9, requiredWidth, referenceHeight);
            mRollMapDefectReferenceBuffer = new ExclusiveNativeBuffer(10, requiredWidth, referenceHeight);
            mRewinderBuffers = new RewinderImageBuffer(new ExclusiveNativeBuffer(11, words, requiredHeight),
                new ExclusiveNativeBuffer(12, requiredWidth, requiredHeight), new ExclusiveNativeBuffer(13, requiredWidth, requiredHeight));

            WhiteBalanceBuffer = Enumerable.Range(0, anzCamera).Select(i => new ExclusiveNativeBuffer(i, stripeWidthPerCamera, cameraSensorHeight)).ToArray();
            WhiteBalanceShadowBuffer = Enumerable.Range(0, anzCamera).Select(i => new ExclusiveNativeBuffer(i, stripeWidthPerCamera, cameraSensorHeight)).ToArray();

            TraversingCameraImages = Enumerable.Range(0, traversingCameraImagesLength)
                .Select(i => new ExclusiveNativeBuffer(i, traversingCameraImageWidth, traversingCameraImageHeight)).ToArray();
            TraversingCameraImageReaderWriterLockSlims = Enumerable.Range(0, traversingCameraImagesLength).Select(i => new ReaderWriterLockSlim()).ToArray();
            TraversingCameraReferenceImage = new ExclusiveNativeBuffer(0, traversingCameraImageWidth, traversingCameraImageHeight);
        }

        /// <summary>
        /// The first stripe camera's image with the sync LEDs off and on, as the LED calibration
        /// takes them; made on first use unless PreAllocateCalibrationImageBuffers made them.
        /// </summary>
        public ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOffImage
        {
            get { return syncLedsOffImage ?? (syncLedsOffImage = NewSyncLedsImage()); }
        }

        public ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOnImage
        {
            get { return syncLedsOnImage ?? (syncLedsOnImage = NewSyncLedsImage()); }
        }

        public void PreAllocateCalibrationImageBuffers()
        {
            syncLedsOffImage = TraversingCameraMasterStripeSyncLedsOffImage;
            syncLedsOnImage = TraversingCameraMasterStripeSyncLedsOnImage;
        }

        private ExclusiveNativeBuffer NewSyncLedsImage()
        {
            return new ExclusiveNativeBuffer(0, CurrentStripeWidthPerCamera, CurrentCameraSensorHeightOfStripeCameras);
        }

        /// <summary>
        /// Whether memory made for these sizes would hold more than this one: a size-type limit
        /// only when it grows, the traversing camera's image geometry when it changes at all.
        /// </summary>
        public static bool IsTooSmall(tsMemory aMemory, int requiredWidth, int requiredHeight, int anzCamera, int stripeWidthPerCamera, int cameraSensorHeight,
            int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength,
            int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            return aMemory == null
                || aMemory.CurrentWidth < requiredWidth
                || aMemory.CurrentHeight < requiredHeight
                || aMemory.CurrentNumberOfCameras < anzCamera
                || aMemory.CurrentStripeWidthPerCamera < stripeWidthPerCamera
                || aMemory.CurrentCameraSensorHeightOfStripeCameras < cameraSensorHeight
                || aMemory.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines
                || aMemory.CurrentTraversingCameraImagesLength != traversingCameraImagesLength
                || aMemory.CurrentTraversingCameraImageWidth != traversingCameraImageWidth
                || aMemory.CurrentTraversingCameraImageHeight != traversingCameraImageHeight;
        }

        public void Dispose()
        {
            foreach (var field in GetType().GetFields())
            {
                object value = field.GetValue(this);
                foreach (object item in value is Array array ? array.Cast<object>() : new[] { value })
                {
                    if (item is ExclusiveNativeBufferRGBTuple tuple)
                    {
                        tuple.R.Dispose(); tuple.G.Dispose(); tuple.B.Dispose();
                        (tuple as ExclusiveNativeBufferGrRGBTuple)?.Gray.Dispose();
                    }
                    else
                        (item as IDisposable)?.Dispose();
                }
            }
            syncLedsOffImage?.Dispose();
            syncLedsOnImage?.Dispose();
        }
    }

    /// <summary>
    /// The defect image of a repeat: the red, green, blue and gray results; Green and mGray name
    /// the green and gray channels too.
    /// </summary>
    public class tsDefectResult : ExclusiveNativeBufferGrRGBTuple
    {
        public tsDefectResult(ExclusiveNativeBuffer gray, ExclusiveNativeBuffer r, ExclusiveNativeBuffer g, ExclusiveNativeBuffer b)
            : base(gray, r, g, b)
        {
        }

        public ExclusiveNativeBuffer Green { get { return G; } }
        public ExclusiveNativeBuffer mGray { get { return Gray; } }

        /// <summary>
        /// The red channel (whose lock guards the result) is in use.
        /// </summary>
        public bool IsLocked { get { return R.IsLocked; } }
    }
}

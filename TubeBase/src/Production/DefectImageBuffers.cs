using Native;

namespace TubeBase
{
    /// <summary>
    /// The buffers a defect from the defect file is read into: its mask (one byte a pixel, four
    /// a word), its image and its reference (one 32-bit pixel each).
    /// </summary>
    public class DefectImageBuffers
    {
        public ExclusiveNativeBuffer DefectMaskImageBuffer { get; protected set; }
        public ExclusiveNativeBuffer DefectImageBuffer { get; protected set; }
        public ExclusiveNativeBuffer ReferenceImageBuffer { get; protected set; }

        public DefectImageBuffers(ExclusiveNativeBuffer aDefectMaskImageBuffer, ExclusiveNativeBuffer aDefectImageBuffer, ExclusiveNativeBuffer aReferenceImageBuffer)
        {
            DefectMaskImageBuffer = aDefectMaskImageBuffer;
            DefectImageBuffer = aDefectImageBuffer;
            ReferenceImageBuffer = aReferenceImageBuffer;
        }
    }

}

namespace TubeBase.Production
{
    /// <summary>
    /// The QLink rewinder's defect buffers, made anew when a roll's defect file needs more room.
    /// </summary>
    public class RewinderImageBuffer : DefectImageBuffers
    {
        public RewinderImageBuffer(ExclusiveNativeBuffer aDefectMaskImageBuffer, ExclusiveNativeBuffer aDefectImageBuffer, ExclusiveNativeBuffer aReferenceImageBuffer)
            : base(aDefectMaskImageBuffer, aDefectImageBuffer, aReferenceImageBuffer)
        {
        }

        /// <summary>
        /// Makes the buffers hold aColumns x aRows pixels when they are smaller.
        /// </summary>
        public void UpdateSize(int aColumns, int aRows)
        {
            if (DefectImageBuffer.Width >= aColumns && DefectImageBuffer.Height >= aRows)
                return;
            DefectMaskImageBuffer.Dispose(); DefectImageBuffer.Dispose(); ReferenceImageBuffer.Dispose();
            DefectMaskImageBuffer = new ExclusiveNativeBuffer(0, (aColumns + 3) / 4, aRows);
            DefectImageBuffer = new ExclusiveNativeBuffer(1, aColumns, aRows);
            ReferenceImageBuffer = new ExclusiveNativeBuffer(2, aColumns, aRows);
        }
    }
}

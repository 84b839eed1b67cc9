using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Native;

using AliasTimePeriod = System.Double;
using AliasDistance = System.Double;
using AliasGrade = System.Int32;

namespace TubeSystem
{
    public static partial class nqUtilities
    {
        /// <summary>
        /// Loads the white balance LUT image and converts it using the given
        /// channel averages.
        /// </summary>
        /// <param name="aWhiteBalBuffer">White balance LUT.</param>
        /// <param name="aPathNycamConfig">Path for the nycam config.</param>
        /// <param name="aWhiteBalanceFileName">White Balance file name.</param>
        /// <param name="aWhiteBalBlueAverage">The white balance blue average.</param>
        /// <param name="aWhiteBalGreenAverage">The white balance green average.</param>
        /// <param name="aWhiteBalRedAverage">The white balance red average.</param>
        /// <param name="aVMirror">V-Mirror.</param>
        /// <param name="aHMirror">H-Mirror.</param>
        public static unsafe void CalculateWhtBalLUT
        (
            ExclusiveNativeBuffer aWhiteBalBuffer,
            string aPathNycamConfig,
            string aWhiteBalanceFileName,
            int aWhiteBalBlueAverage,
            int aWhiteBalGreenAverage,
            int aWhiteBalRedAverage,
            bool aVMirror,
            bool aHMirror
        )
        {
            // The reference image is looked up by combining the config folder and the file name,
            // and a missing file throws before any buffer is touched, so the LUT keeps its earlier
            // contents.
            string whiteBalFilename = Path.Combine(aPathNycamConfig, aWhiteBalanceFileName);
            if (!File.Exists(whiteBalFilename))
            {
                throw new FileNotFoundException("CalculateWhtBalLUT: File not found", whiteBalFilename);
            }
            Bitmap whiteBalLUT = new Bitmap(whiteBalFilename);
            // The horizontal flip runs before the vertical one. With both mirrors set, the result
            // is FlipX followed by Rotate180FlipX, which comes to a plain vertical flip of the
            // original image.
            if (aHMirror)
            {
                whiteBalLUT.RotateFlip(RotateFlipType.RotateNoneFlipX);
            }
            if (aVMirror)
            {
                // Rotate180FlipX gives the same result as a FlipY, so this step mirrors the image
                // top to bottom.
                whiteBalLUT.RotateFlip(RotateFlipType.Rotate180FlipX);
            }
            // The bitmap is copied into the buffer as 32-bit ARGB, so every pixel is one int with
            // blue in the low byte, green next and red above it.
            aWhiteBalBuffer.FromBitmapARGB(whiteBalLUT);
            whiteBalLUT.Dispose();

            aWhiteBalBuffer.Lock();
            IntPtr sourcePtr = aWhiteBalBuffer.MemoryPtr;
            // Rows are stepped by the full buffer Width, not by ColumnsInUse, so every column of
            // every row is converted.
            int N = aWhiteBalBuffer.Width;
            int* sourceIP = (int*)sourcePtr.ToPointer();
            for (int iRow = 0; iRow < aWhiteBalBuffer.Height; iRow++)
            {
                for (int j = 0; j < N; j++)
                {
                    int indexInput = iRow * N + j;
                    int input = *(sourceIP + indexInput);
                    uint blue = (uint)(input >> 0 & 0xFF);
                    // Each channel is clamped to at least 1 so the gain division below can never
                    // divide by zero.
                    if (blue < 1) blue = 1;
                    uint green = (uint)(input >> 8 & 0xFF);
                    if (green < 1) green = 1;
                    uint red = (uint)(input >> 16 & 0xFF);
                    if (red < 1) red = 1;
                    // The gain is the average times 128 divided by the reference value. For
                    // example, average 200 with a reference pixel of 100 gives 200*128/100 = 256,
                    // which is then clamped to 255.
                    blue = (uint)((aWhiteBalBlueAverage * 128) / (float)blue);
                    if (blue > byte.MaxValue)
                    {
                        blue = byte.MaxValue;
                    }
                    green = (uint)((aWhiteBalGreenAverage * 128) / (float)green);
                    if (green > byte.MaxValue)
                    {
                        green = byte.MaxValue;
                    }
                    red = (uint)((aWhiteBalRedAverage * 128) / (float)red);
                    if (red > byte.MaxValue)
                    {
                        red = byte.MaxValue;
                    }
                    *(sourceIP + indexInput) = (int)((red << 16) + (green << 8) + (blue << 0));
                }
            }
            // The pixels are rewritten in place, so after this call the buffer holds gains, not
            // the loaded image.
            aWhiteBalBuffer.Unlock();
        }
        /// <summary>
        /// Creates a bitmap from RGB channel data
        /// </summary>
        /// <param name="aDestWidth">Width of the destination Bitmap</param>
        /// <param name="aDestHeight">Height of the destination Bitmap</param>
        /// <param name="aSrcRedBuffer">Red source buffer</param>
        /// <param name="aSrcGreenBuffer">Green source buffer</param>
        /// <param name="aSrcBlueBuffer">Blue source buffer</param>
        /// <param name="aScaleFactor">Reduces the size by division.</param>
        /// <returns>The created Bitmap.</returns>
        public static unsafe Bitmap CreateBitmapFromChannels(int aDestWidth, int aDestHeight, int aSrcLeftBound, 
            ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, 
            int aScaleFactor)
        {
            //Create a Bitmap
            Bitmap TargetBitmap = new Bitmap(aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse, PixelFormat.Format32bppRgb);

            // Lock the complete bitmap for write only
            Rectangle TargetRect = new Rectangle(0, 0, aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse);
            // The bitmap is sized from the red buffer's ColumnsInUse and RowsInUse. The aDestWidth
            // and aDestHeight arguments are not used for sizing.
            BitmapData TargetBitmapData = TargetBitmap.LockBits(TargetRect, ImageLockMode.WriteOnly, TargetBitmap.PixelFormat);

            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            //copy bits
            IntPtr sourcePtrR = aSrcRedBuffer.MemoryPtr;
            IntPtr sourcePtrG = aSrcGreenBuffer.MemoryPtr;
            IntPtr sourcePtrB = aSrcBlueBuffer.MemoryPtr;
            IntPtr destPtr = TargetBitmapData.Scan0;
            // All three channel buffers are indexed with the red buffer's Width and in-use
            // extents, so the green and blue buffers must have at least the same layout.
            int sourceWidth = aSrcRedBuffer.Width;
            int* destIP = (int*)destPtr.ToPointer();
            int* sourceIPR = (int*)sourcePtrR.ToPointer();
            int* sourceIPG = (int*)sourcePtrG.ToPointer();
            int* sourceIPB = (int*)sourcePtrB.ToPointer();
            for (int iRowReal = 0; iRowReal < aSrcRedBuffer.RowsInUse; iRowReal++)
            {
                for (int j = 0; j < aSrcRedBuffer.ColumnsInUse; j++)
                {
                    // aSrcLeftBound shifts the read window to the right inside each source row, so
                    // it plus ColumnsInUse must stay within Width.
                    int indexInput = sourceWidth * iRowReal + j + aSrcLeftBound;
                    // The target row step is TargetBitmap.Width. This matches the locked stride
                    // because Format32bppRgb uses four bytes per pixel with no padding.
                    int indexTarget = TargetBitmap.Width * iRowReal + j;
                    // aScaleFactor must not be zero, or integer division throws. For example, a
                    // value of 1000 with factor 4 gives 250, and 1200 with factor 4 gives 300,
                    // which is clamped to 255.
                    int red = sourceIPR[indexInput] / aScaleFactor;
                    if (red > 255)
                    {
                        red = 255;
                    }
                    int green = sourceIPG[indexInput] / aScaleFactor;
                    if (green > 255)
                    {
                        green = 255;
                    }
                    int blue = sourceIPB[indexInput] / aScaleFactor;
                    if (blue > 255)
                    {
                        blue = 255;
                    }

                    // Only the upper ends are clamped. A negative channel value would spill into
                    // the neighbouring byte when shifted.
                    destIP[indexTarget] = (red << 16) + (green << 8) + (blue);
                }
            }
            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            // The source buffers are unlocked before the bitmap. The returned bitmap belongs to
            // the caller, who must dispose it.
            TargetBitmap.UnlockBits(TargetBitmapData);
            return TargetBitmap;
        }
        /// <summary>
        /// Creates a Bitmap from three compact byte channel buffers.
        /// </summary>
        /// <param name="aSrc">The three channels.</param>
        /// <param name="aScaleFactor">Reduces the size by division.</param>
        /// <returns>The created Bitmap.</returns>
        public static Bitmap CreateBitmapFromChannelsByte(ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            // The whole in-use area is rendered starting at column 0 of the tuple's R, G and B
            // buffers.
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(
                aSrc.ColumnsInUse, aSrc.RowsInUse, 0,
                aSrc.R, aSrc.G, aSrc.B, aScaleFactor
            );
        }
        /// <summary>
        /// Creates a Bitmap from three compact byte channel buffers.
        /// </summary>
        /// <param name="aSrc">The three channels.</param>
        /// <param name="aScaleFactor">Reduces the size by division.</param>
        /// <returns>The created Bitmap.</returns>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight, int aSrcLeftBound, ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth,
                aDestHeight, aSrcLeftBound,
                aSrc.R, aSrc.G, aSrc.B, aScaleFactor
            );
        }
        /// <summary>
        /// Creates a Bitmap from three compact byte channel buffers.
        /// </summary>
        /// <param name="aDestWidth">Width of the destination Bitmap</param>
        /// <param name="aDestHeight">Height of the destination Bitmap</param>
        /// <param name="aSrcLeftBound">Horizontal Source Start.</param>
        /// <param name="aSrcRedBuffer">Red source buffer</param>
        /// <param name="aSrcGreenBuffer">Green source buffer</param>
        /// <param name="aSrcBlueBuffer">Blue source buffer</param>
        /// <param name="aScaleFactor">Reduces the size by division.</param>
        /// <returns>The created Bitmap.</returns>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight, int aSrcLeftBound,
            ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer,
            int aScaleFactor
        )
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth,
                aDestHeight, aSrcLeftBound,
                aSrcRedBuffer, aSrcGreenBuffer, aSrcBlueBuffer,
                aScaleFactor
            );
        }
        /// <summary>
        /// Creates a Bitmap from a single byte channel buffer.
        /// </summary>
        /// <param name="aSrcBuffer">The single channel.</param>
        /// <param name="aScaleFactor">Reduces the size by division.</param>
        /// <returns>The created Bitmap.</returns>
        public static Bitmap CreateBitmapFromOneChannelByte(ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            // The whole in-use area is rendered from column 0. The final false is passed as given
            // to the grayscale renderer.
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(
                aSrcBuffer.ColumnsInUse,
                aSrcBuffer.RowsInUse,
                0,
                aScaleFactor,
                false
            );
        }

        /// <summary>
        /// Creates a Bitmap from a single byte channel buffer.
        /// </summary>
        /// <param name="DestWidth">The dest width.</param>
        /// <param name="DestHeight">Height of the dest.</param>
        /// <param name="SrcLeftBound">Start of the source region.</param>
        /// <param name="aSrcBuffer">The source buffer.</param>
        /// <param name="aScaleFactor">The scale factor.</param>
        /// <returns>
        /// The created Bitmap.
        /// </returns>
        public static Bitmap CreateBitmapFromOneChannelByte(int DestWidth, int DestHeight, int SrcLeftBound, ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(
                DestWidth,
                DestHeight,
                SrcLeftBound,
                aScaleFactor,
                false
            );
        }

        /// <summary>
        /// Appends the buffer contiguously.
        /// </summary>
        /// <param name="aIsFirstPart">if set to <c>true</c> [a is first part].</param>
        /// <param name="aIsLastPart">if set to <c>true</c> [a is last part].</param>
        /// <param name="aSrcBuffer">The source buffer.</param>
        /// <param name="aSourceTopLine">The source top line.</param>
        /// <param name="aSourceOffset">The source offset.</param>
        /// <param name="aNumberOfLinesOfPartOrWhole">The number of lines of part or whole.</param>
        /// <param name="aDstBuffer_RowsInUse">The destination rows in use.</param>
        /// <returns></returns>
        public static long AppendBufferContinuousSkipFull(bool aIsFirstPart, bool aIsLastPart,
            ExclusiveNativeSnapshootBuffer aSrcBuffer, long aSourceTopLine, int aSourceOffset,
            int aNumberOfLinesOfPartOrWhole, ref int aDstBuffer_RowsInUse
        )
        {
            // The first part writes from row 0. Later parts continue after the rows already
            // counted.
            int destination = aIsFirstPart ? 0 : aDstBuffer_RowsInUse;                           //The new data is copied in the DstBuffer (defect buffer) after the old data
            // For the last part, the rows already present are subtracted, so the total reaches
            // aNumberOfLinesOfPartOrWhole and is not exceeded. For example, with 300 rows used and
            // a whole of 500, 200 lines are added. A part that is both first and last is whole.
            int numberOfLines = !aIsLastPart | aIsFirstPart ? aNumberOfLinesOfPartOrWhole : (aNumberOfLinesOfPartOrWhole - aDstBuffer_RowsInUse);
            long sourceTopLine = aSrcBuffer.ApplyOffset(aSourceTopLine, aSourceOffset);
            long mask = (long)((ExclusiveNativeBuffer)aSrcBuffer).CircularRowsMask;
            // The next source line wraps around the circular buffer through the mask. This is only
            // valid when the row count is a power of two.
            long nextLine = ((long)numberOfLines + sourceTopLine) & mask;
            // Only the row count is updated here. No pixel data is copied by this method.
            aDstBuffer_RowsInUse = destination + numberOfLines;
            return nextLine;
        }
        /// <summary>
        /// Appends the buffer contiguously skipping the lines in the middle.
        /// NOTE: This is because when two parts are processed, the same lines would
        /// be otherwise duplicated.
        /// </summary>
        /// <param name="aIsFirstPart">if set to <c>true</c> [a is first part]. This is true when it is the first part, which would be zero.</param>
        /// <param name="aIsLastPart">if set to <c>true</c> [a is last part]. This is true for both first and last parts, which would be zero.</param>
        /// <param name="aNumberOfLinesOfPartOrWhole">The number of lines of part or whole.</param>
        /// <param name="aDstBuffer_RowsInUse">The destination rows in use. This is AppDefectBuffer.HCI_ResultRows</param>
        public static void AppendBufferContinuousSkip(bool aIsFirstPart, bool aIsLastPart,
            int aNumberOfLinesOfPartOrWhole, ref int aDstBuffer_RowsInUse
        )
        {
            int destination = aIsFirstPart ? 0 : aDstBuffer_RowsInUse; //The new data is copied in the DstBuffer (defect buffer) after the old data
            // When a part is both first and last, it counts as one whole block, and the full line
            // count is used without subtracting anything.
            int numberOfLines = !aIsLastPart | aIsFirstPart ? 
                aNumberOfLinesOfPartOrWhole : 
                (aNumberOfLinesOfPartOrWhole - aDstBuffer_RowsInUse);
            aDstBuffer_RowsInUse = destination + numberOfLines;
        }
        /// <summary>
        /// Splits the  buffer in three single color planar buffers.
        /// </summary>
        /// <param name="aInBuffer">The combined buffer as input.</param>
        /// <param name="aOutRedBuffer">Red buffer as output.</param>
        /// <param name="aOutGreenBuffer">Green buffer as output.</param>
        /// <param name="aOutBlueBuffer">Blue buffer as output.</param>
        public static unsafe void SplitToChannels(ExclusiveNativeBuffer aInBuffer, 
            ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            // Every buffer must arrive unlocked. This method takes and releases all four locks
            // itself, and throws before touching any of them if one is already held.
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            // The outputs are indexed with the red buffer's Width, so the green and blue outputs
            // must share that width, and it must hold at least destColumnsInUse columns.
            int destWidth = aOutRedBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            // The copy area is the input's in-use region, clamped to its allocated size so reads
            // never run past Height or Width.
            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width) destColumnsInUse = aInBuffer.Width;


            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr redPtr = aOutRedBuffer.MemoryPtr;
            IntPtr greenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr bluePtr = aOutBlueBuffer.MemoryPtr;

            int* sourceIP = (int*)sourcePtr.ToPointer();
            int* redIP = (int*)redPtr.ToPointer();
            int* greenIP = (int*)greenPtr.ToPointer();
            int* blueIP = (int*)bluePtr.ToPointer();
            #endregion

            int iRowReal = 0;
            int iColumnReal = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnReal = 0; iColumnReal < destColumnsInUse; iColumnReal++)
                {
                    int b = 0;
                    int g = 0;
                    int r = 0;
                    // The source pixel is 32-bit BGRA in memory order. Alpha is dropped, and each
                    // channel is widened to a whole int per pixel.
                    int c = sourceIP[sourceWidth * iRowReal + iColumnReal];
                    b = c & 0xFF;
                    g = (c >> 8) & 0xFF;
                    r = (c >> 16) & 0xFF;
                    redIP[destWidth * iRowReal + iColumnReal] = r;
                    greenIP[destWidth * iRowReal + iColumnReal] = g;
                    blueIP[destWidth * iRowReal + iColumnReal] = b;

                }
            }
            // After the loops, iRowReal and iColumnReal equal the copied extents. If there are no
            // rows, iColumnReal stays 0, so ColumnsInUse becomes 0.
            aOutRedBuffer.RowsInUse = iRowReal;
            aOutGreenBuffer.RowsInUse = iRowReal;
            aOutBlueBuffer.RowsInUse = iRowReal;
            aOutRedBuffer.ColumnsInUse = iColumnReal;
            aOutGreenBuffer.ColumnsInUse = iColumnReal;
            aOutBlueBuffer.ColumnsInUse = iColumnReal;

            #endregion

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }
        /// <summary>
        /// Splits the buffer in three single color planar buffers.
        /// </summary>
        /// <param name="aInBuffer">The combined buffer as input.</param>
        /// <param name="aOutBuffer">RGB buffer as output.</param>
        public static void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            SplitToCompactChannelsForSIMDByte(aInBuffer, aOutBuffer.R, aOutBuffer.G, aOutBuffer.B);
        }
        /// <summary>
        /// Splits the buffer in three single color planar buffers.
        /// </summary>
        /// <param name="aInBuffer">The combined buffer as input.</param>
        /// <param name="aOutRedBuffer">Red buffer as output.</param>
        /// <param name="aOutGreenBuffer">Green buffer as output.</param>
        /// <param name="aOutBlueBuffer">Blue buffer as output.</param>
        public static unsafe void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, 
            ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutRedBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width) destColumnsInUse = aInBuffer.Width;

            //Allow 4 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 4;
            // This rounds up to whole groups of four. For example, 10 columns give 3 groups, and
            // the last group reads two pixels beyond ColumnsInUse, which must still lie within the
            // row.
            for (; SIMDColumnsInUse * 4 < destColumnsInUse; SIMDColumnsInUse++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr redPtr = aOutRedBuffer.MemoryPtr;
            IntPtr greenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr bluePtr = aOutBlueBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* redIP = (uint*)redPtr.ToPointer();
            uint* greenIP = (uint*)greenPtr.ToPointer();
            uint* blueIP = (uint*)bluePtr.ToPointer();
            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUse; iColumnRealSIMD++)
                {
                    uint p1 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 0];
                    uint p2 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 1];
                    uint p3 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 2];
                    uint p4 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 3];

                    // Four consecutive pixels of one channel are packed into one uint, with the
                    // leftmost pixel in the low byte. Each output row therefore holds a quarter as
                    // many uints as there are columns.
                    uint b = (((uint)(p1 >> 0) & 0xFF) <<  0) + // Byte 0 Pixel 1
                             (((uint)(p2 >> 0) & 0xFF) <<  8) + // Byte 0 Pixel 2
                             (((uint)(p3 >> 0) & 0xFF) << 16) + // Byte 0 Pixel 3
                             (((uint)(p4 >> 0) & 0xFF) << 24);  // Byte 0 Pixel 4

                    uint g = (((uint)(p1 >> 8) & 0xFF) <<  0) +  
                             (((uint)(p2 >> 8) & 0xFF) <<  8) + 
                             (((uint)(p3 >> 8) & 0xFF) << 16) + 
                             (((uint)(p4 >> 8) & 0xFF) << 24);  

                    uint r = (((uint)(p1 >> 16) & 0xFF) <<  0) +  
                             (((uint)(p2 >> 16) & 0xFF) <<  8) + 
                             (((uint)(p3 >> 16) & 0xFF) << 16) + 
                             (((uint)(p4 >> 16) & 0xFF) << 24);  

                    redIP[destWidth * iRowReal + iColumnRealSIMD] = r;
                    greenIP[destWidth * iRowReal + iColumnRealSIMD] = g;
                    blueIP[destWidth * iRowReal + iColumnRealSIMD] = b;
                }
            }
            aOutRedBuffer.RowsInUse = iRowReal;
            aOutGreenBuffer.RowsInUse = iRowReal;
            aOutBlueBuffer.RowsInUse = iRowReal;
            // The reported column count is rounded up to a multiple of four. For example, 10
            // columns are reported as 12.
            aOutRedBuffer.ColumnsInUse = iColumnRealSIMD * 4;
            aOutGreenBuffer.ColumnsInUse = iColumnRealSIMD * 4;
            aOutBlueBuffer.ColumnsInUse = iColumnRealSIMD * 4;

            #endregion

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }
        /// <summary>
        /// Extracts the blue channel for SIMD.
        /// </summary>
        /// <param name="aInBuffer">The source buffer.</param>
        /// <param name="aOutBuffer">The destination buffer to receive the blue channel.</param>
        /// <exception cref="System.Exception">
        /// aBuffer is locked in SplitToChannels()
        /// or
        /// aOutBuffer is locked in SplitToChannels()
        /// </exception>
        public static unsafe void ExtractBlueChannelForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new Exception("aOutBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutBuffer.Width;

            #region copy
            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width) destColumnsInUse = aInBuffer.Width;

            //Allow 4 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 4;
            for (; SIMDColumnsInUse * 4 < destColumnsInUse; SIMDColumnsInUse++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr blueSrcPtr = aOutBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* blueSrcIP = (uint*)blueSrcPtr.ToPointer();

            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUse; iColumnRealSIMD++)
                {
                    uint p1 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 0];
                    uint p2 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 1];
                    uint p3 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 2];
                    uint p4 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 4 + 3];

                    // Only the blue bytes are packed, four pixels per uint, in the same layout as
                    // SplitToCompactChannelsForSIMDByte.
                    uint b = (((uint)(p1 >> 0) & 0xFF) << 0) + // Byte 0 Pixel 1
                             (((uint)(p2 >> 0) & 0xFF) << 8) + // Byte 0 Pixel 2
                             (((uint)(p3 >> 0) & 0xFF) << 16) + // Byte 0 Pixel 3
                             (((uint)(p4 >> 0) & 0xFF) << 24);  // Byte 0 Pixel 4

                    blueSrcIP[destWidth * iRowReal + iColumnRealSIMD] = b;
                }
            }
            aOutBuffer.RowsInUse = iRowReal;
            aOutBuffer.ColumnsInUse = iColumnRealSIMD * 4;
            #endregion

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }
        /// <summary>
        /// Splits the buffer in three single color planar buffers.
        /// </summary>
        /// <param name="aInBuffer">The combined buffer as input.</param>
        /// <param name="aOutRedBuffer">Red buffer as output.</param>
        /// <param name="aOutGreenBuffer">Green buffer as output.</param>
        /// <param name="aOutBlueBuffer">Blue buffer as output.</param>
        public static unsafe void SplitToCompactChannelsForSIMDWord(ExclusiveNativeBuffer aInBuffer, 
            ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutRedBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width) destColumnsInUse = aInBuffer.Width;

            //Allow 2 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 2;
            // This rounds up to pairs, so an odd width reads one pixel past ColumnsInUse.
            for (; SIMDColumnsInUse * 2 < destColumnsInUse; SIMDColumnsInUse++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr redPtr = aOutRedBuffer.MemoryPtr;
            IntPtr greenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr bluePtr = aOutBlueBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* redIP = (uint*)redPtr.ToPointer();
            uint* greenIP = (uint*)greenPtr.ToPointer();
            uint* blueIP = (uint*)bluePtr.ToPointer();
            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUse; iColumnRealSIMD++)
                {
                    uint p1 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 2 + 0];
                    uint p2 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 2 + 1];

                    // Two pixels go into one uint as 16-bit lanes, with pixel 1 in bits 0 to 7 and
                    // pixel 2 in bits 16 to 23. The upper byte of each lane is left zero, which
                    // gives headroom for sums.
                    uint b = (((uint)(p2 >> 0) & 0xFF) << 16) + (((uint)(p1 >> 0) & 0xFF) << 0); // Byte 0 Pixel 1 + Byte 0 Pixel 2
                    uint g = (((uint)(p2 >> 8) & 0xFF) << 16) + (((uint)(p1 >> 8) & 0xFF) << 0);
                    uint r = (((uint)(p2 >> 16) & 0xFF) << 16) + (((uint)(p1 >> 16) & 0xFF) << 0);

                    redIP[destWidth * iRowReal + iColumnRealSIMD] = r;
                    greenIP[destWidth * iRowReal + iColumnRealSIMD] = g;
                    blueIP[destWidth * iRowReal + iColumnRealSIMD] = b;
                }
            }
            aOutRedBuffer.RowsInUse = iRowReal;
            aOutGreenBuffer.RowsInUse = iRowReal;
            aOutBlueBuffer.RowsInUse = iRowReal;
            // The column count is rounded up to an even number, for example 7 becomes 8.
            aOutRedBuffer.ColumnsInUse = iColumnRealSIMD * 2;
            aOutGreenBuffer.ColumnsInUse = iColumnRealSIMD * 2;
            aOutBlueBuffer.ColumnsInUse = iColumnRealSIMD * 2;

            #endregion

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }
        /// <summary>
        /// Uncompacts a 32 bit "aInBuffer" to aOutBuffer.
        /// </summary>
        /// <param name="aInBuffer">The in buffer.</param>
        /// <param name="aOutBuffer">The out buffer.</param>
        /// <exception cref="System.Exception">
        /// aBuffer is locked in SplitToChannels()
        /// or
        /// aOutRedBuffer is locked in SplitToChannels()
        /// </exception>
        public static unsafe void UncompactChannelSIMDByte(ExclusiveNativeBuffer aInBuffer, 
            ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            // This test compares with Height minus 1, so a RowsInUse equal to Height is left as it
            // is, and a larger value is clamped to Height.
            if (destRowsInUse > aInBuffer.Height - 1) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            // The input's ColumnsInUse is read as the unpacked pixel count, as set by the pack
            // methods, so SIMDColumnsInUse is the number of packed uints per row.
            if (destColumnsInUse > aInBuffer.Width - 1) destColumnsInUse = aInBuffer.Width;

            //Allow 4 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 4;
            for (; SIMDColumnsInUse * 4 < destColumnsInUse; SIMDColumnsInUse++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr destPtr = aOutBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* destIP = (uint*)destPtr.ToPointer();

            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUse; iColumnRealSIMD++)
                {
                    // Each packed uint gives four pixels, the low byte first, and each pixel is
                    // written back as a whole uint.
                    uint p = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD];

                    uint p4 = (p & 0xFF000000) >> 24;
                    uint p3 = (p & 0x00FF0000) >> 16;
                    uint p2 = (p & 0x0000FF00) >> 8;
                    uint p1 = (p & 0x000000FF);

                    destIP[destWidth * iRowReal + iColumnRealSIMD * 4 + 0] = p1;
                    destIP[destWidth * iRowReal + iColumnRealSIMD * 4 + 1] = p2;
                    destIP[destWidth * iRowReal + iColumnRealSIMD * 4 + 2] = p3;
                    destIP[destWidth * iRowReal + iColumnRealSIMD * 4 + 3] = p4;
                }
            }

            aOutBuffer.RowsInUse = iRowReal;
            aOutBuffer.ColumnsInUse = iColumnRealSIMD * 4;
            #endregion

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }
        /// <summary>
        /// Uncompacts a 32 bit "aInBuffer" to aOutBuffer.
        /// </summary>
        /// <param name="aInBuffer">The in buffer.</param>
        /// <param name="aOutBuffer">The out buffer.</param>
        /// <exception cref="System.Exception">
        /// aBuffer is locked in SplitToChannels()
        /// or
        /// aOutRedBuffer is locked in SplitToChannels()
        /// </exception>
        public static unsafe void UncompactChannelSIMDWord(ExclusiveNativeBuffer aInBuffer,
            ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutBuffer.Lock();

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height - 1) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width - 1) destColumnsInUse = aInBuffer.Width;

            //Allow 2 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 2;
            for (; SIMDColumnsInUse * 2 < destColumnsInUse; SIMDColumnsInUse++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr destPtr = aOutBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* destIP = (uint*)destPtr.ToPointer();

            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUse; iColumnRealSIMD++)
                {
                    uint p = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD];

                    // Only bits 0 to 7 and 16 to 23 are kept. Anything in the upper byte of each
                    // 16-bit lane is dropped, not saturated.
                    uint p2 = (p & 0x00FF0000) >> 16;
                    uint p1 = (p & 0x000000FF);

                    destIP[destWidth * iRowReal + iColumnRealSIMD * 2 + 0] = p1;
                    destIP[destWidth * iRowReal + iColumnRealSIMD * 2 + 1] = p2;
                }
            }

            aOutBuffer.RowsInUse = iRowReal;
            aOutBuffer.ColumnsInUse = iColumnRealSIMD * 2;
            #endregion

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }
        /// <summary>
        /// Converts  a 32 bit "aInBuffer" to an 8 bit per pixel buffer.
        /// </summary>
        /// <param name="aInBuffer">The in buffer (may be the same as the out buffer).</param>
        /// <param name="aOutBuffer">The out buffer.</param>
        /// <exception cref="System.Exception">
        /// aBuffer is locked in SplitToChannels()
        /// or
        /// aOutRedBuffer is locked in SplitToChannels()
        /// </exception>
        public static unsafe void ConvertChannelSIMDWordToByte(ExclusiveNativeBuffer aInBuffer,
            ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            // In-place use is allowed. The same buffer is locked only once, and unlocked only once
            // below.
            if (aInBuffer != aOutBuffer)
            {
                aOutBuffer.Lock();
            }

            int sourceWidth = aInBuffer.Width;
            int destWidth = aOutBuffer.Width;

            #region copy

            int destRowsInUse = 0;
            int destColumnsInUse = 0;

            destRowsInUse = aInBuffer.RowsInUse;
            if (destRowsInUse > aInBuffer.Height - 1) destRowsInUse = aInBuffer.Height;
            destColumnsInUse = aInBuffer.ColumnsInUse;
            if (destColumnsInUse > aInBuffer.Width - 1) destColumnsInUse = aInBuffer.Width;

            //Allow 2 columns in SIMD shifting
            int SIMDColumnsInUse = destColumnsInUse / 2;
            for (; SIMDColumnsInUse * 2 < destColumnsInUse; SIMDColumnsInUse++) { }
            //Allow 4 columns in SIMD shifting
            int SIMDColumnsInUseDest = destColumnsInUse / 4;
            for (; SIMDColumnsInUseDest * 4 < destColumnsInUse; SIMDColumnsInUseDest++) { }

            #region buffer to int* pointers of buffer data

            IntPtr sourcePtr = aInBuffer.MemoryPtr;
            IntPtr destPtr = aOutBuffer.MemoryPtr;

            uint* sourceIP = (uint*)sourcePtr.ToPointer();
            uint* destIP = (uint*)destPtr.ToPointer();

            #endregion

            int iRowReal = 0;
            int iColumnRealSIMD = 0;
            for (iRowReal = 0; iRowReal < destRowsInUse; iRowReal++)
            {
                for (iColumnRealSIMD = 0; iColumnRealSIMD < SIMDColumnsInUseDest; iColumnRealSIMD++)
                {
                    // Two word-packed uints, holding four pixels, become one byte-packed uint. In
                    // place this is safe, because the write index iColumnRealSIMD never passes the
                    // read index 2*iColumnRealSIMD.
                    uint s1 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 2 + 0];
                    uint s2 = sourceIP[sourceWidth * iRowReal + iColumnRealSIMD * 2 + 1];

                    // The upper lane bytes are masked away, so any value above 255 is truncated,
                    // not clamped.
                    uint p4 = (s2 & 0x00FF0000) >> 16;
                    uint p3 = (s2 & 0x000000FF);
                    uint p2 = (s1 & 0x00FF0000) >> 16;
                    uint p1 = (s1 & 0x000000FF);

                    uint p = ((p4 & 0xFF) << 24) +
                             ((p3 & 0xFF) << 16) +
                             ((p2 & 0xFF) << 8) +
                             ((p1 & 0xFF) << 0);

                    destIP[destWidth * iRowReal + iColumnRealSIMD] = p;
                }
            }

            aOutBuffer.RowsInUse = iRowReal;
            // Four pixels per output uint, so the count is rounded up to a multiple of four.
            aOutBuffer.ColumnsInUse = iColumnRealSIMD * 4;
            #endregion

            aInBuffer.Unlock();
            if (aInBuffer != aOutBuffer)
            {
                aOutBuffer.Unlock();
            }
        }
    }
}

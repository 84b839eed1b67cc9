/*
 * Turns raw 32-bit pixel buffers into the grid averages, tolerance bands, registration offsets,
 * lane zones and defect maps used to inspect a repeating image. Pixels are ints with blue in bits
 * 0-7, green in 8-15 and red in 16-23. CalculateHistogramOnReference stores column and row
 * profiles of a reference frame, and CalculateHistogram matches a new frame's profiles against
 * them to get an sRegistration offset. CalculateLiveAverage and CalculateMinMaxOnCurrentBuffer
 * reduce frames to one averaged value per GridX x GridY block. CalculateInspectionZones labels
 * each block with a lane and band, and CalculateDefectImage uses the offset, the bands and the
 * labels to mark and count out-of-range blocks.
 */
using System.Drawing;

namespace TubeBase
{
    // ************************************************************************************

    public static partial class nqCalc
    {
        //
        // Compute LiveAverageBuffer based on input aBuffer and GridX, GridY
        //
        public unsafe static void CalculateLiveAverage(int RegX, int RegY, Native.ExclusiveNativeBuffer aBuffer, Native.ExclusiveNativeBuffer LiveAverageBuffer, int Globals_GridX, int Globals_GridY)
        {
            // The lock checks run before anything is changed, so a buffer that is already locked
            // throws and neither buffer is touched; both stay locked for the whole scan and are
            // released at the end.
            if (aBuffer.IsLocked)
                throw new System.Exception("aBuffer is locked in CalculateLiveAverage()");

            if (LiveAverageBuffer.IsLocked)
                throw new System.Exception("LiveAverageBuffer is locked in CalculateLiveAverage()");

            // The destination takes the source's position index so the averaged frame can be
            // matched to the frame it came from.
            var srcPosIndex = aBuffer.PosIndex;
            LiveAverageBuffer.PosIndex = srcPosIndex;

            aBuffer.Lock();
            LiveAverageBuffer.Lock();

            int srcBufWidth = aBuffer.Width;
            int dstBufWidth = LiveAverageBuffer.Width;

            // Number of pixels per block, kept as float so that each channel sum below is divided
            // in floating point and then truncated.
            float gridSize = Globals_GridX * Globals_GridY;

            int vertLimit = aBuffer.RowsInUse;

            int dstCol = 0, dstRow = 0;
            System.IntPtr srcMemPtr = aBuffer.MemoryPtr;
            System.IntPtr dstMemPtr = LiveAverageBuffer.MemoryPtr;

            int tempx, tempy;

            // Grid phase of the registration offset: non-negative RegX gives RegX modulo GridX, e.g.
            // RegX=10, GridX=4 gives 2, a negative one is folded into 0..GridX by adding GridX,
            // e.g. RegX=-3, GridX=4 gives -3+0+4=1.
            if (RegX >= 0) tempx = RegX - RegX / Globals_GridX * Globals_GridX;
            else tempx = RegX - RegX / Globals_GridX * Globals_GridX + Globals_GridX;

            // Same fold for the vertical phase, giving tempy in 0..GridY, so block rows start at
            // the registration phase rather than at row 0.
            if (RegY >= 0) tempy = RegY - RegY / Globals_GridY * Globals_GridY;
            else tempy = RegY - RegY / Globals_GridY * Globals_GridY + Globals_GridY;

            int* srcBufferPtr = (int*)srcMemPtr.ToPointer();
            int* dstBufferPtr = (int*)dstMemPtr.ToPointer();

            dstRow = 0;
            // The bound is vertLimit minus GridY, so a block ending exactly at the last used row
            // is not taken; with vertLimit=10, GridY=2 and tempy=0, rows 0, 2, 4 and 6 start
            // blocks and four destination rows are written.
            for (int row = tempy; row < vertLimit - Globals_GridY; row += Globals_GridY)
            {
                dstCol = 0;
                for (int col = tempx; col < srcBufWidth - Globals_GridX; col += Globals_GridX)
                {
                    int blue = 0;
                    int green = 0;
                    int red = 0;

                    for (int y = 0; y < Globals_GridY; y++)
                    {
                        for (int x = 0; x < Globals_GridX; x++)
                        {
                            // Each block pixel is read with the source width as the row stride;
                            // the top byte of the int is never used.
                            int pixel = srcBufferPtr[(row + y) * srcBufWidth + col + x];

                            blue += pixel & 0xff;
                            green += (pixel >> 8) & 0xff;
                            red += (pixel >> 16) & 0xff;
                        }
                    }

                    // Channel sums become block averages, e.g. blues 10, 20, 30 and 41 in a 2x2
                    // block sum to 101, and 101/4 = 25.25 truncates to 25.
                    blue = (int)(blue / gridSize);
                    red = (int)(red / gridSize);
                    green = (int)(green / gridSize);

                    if (blue > 255) blue = 255;
                    if (green > 255) green = 255;
                    if (red > 255) red = 255;

                    // Repacks the three averages into the same blue/green/red layout with the top
                    // byte zero, one int per block.
                    dstBufferPtr[dstRow * dstBufWidth + dstCol] = (blue & 0xff) + ((green << 8) & 0xff00) + ((red << 16) & 0xff0000);

                    dstCol++;
                }
                dstRow++;
            }

            // Records how many blocks the last row and the row loop produced; if no block row
            // fits, both stay 0.
            LiveAverageBuffer.ColumnsInUse = dstCol;
            LiveAverageBuffer.RowsInUse = dstRow;

            aBuffer.Unlock();
            LiveAverageBuffer.Unlock();
        }


        // ************************************************************************************

        public unsafe static void CalculateHistogramOnReference(Native.ExclusiveNativeBuffer aBuffer, int Globals_HistogramX, int Globals_HistogramW, int Globals_CameraRepeatHeight, int HistogramColorMask, int[] Globals_HistogramRefXData, int[] Globals_HistogramRefYData)
        {
            // Builds the reference profiles for registration. Each of the HistogramW columns from
            // HistogramX gets the masked channel sum over the first CameraRepeatHeight rows,
            // stored from index 0. Each of those rows gets the sum over the same column window.
            // RefXData needs HistogramW entries and RefYData needs CameraRepeatHeight entries.
            if (aBuffer.IsLocked)
                throw new System.Exception("aBuffer is locked in CalculateHistogramOnReference()");

            aBuffer.Lock();

            System.IntPtr MemPtr = aBuffer.MemoryPtr;
            int* BufferPtr = (int*)MemPtr.ToPointer();

            // Calculate Horizontal Histogram
            for (int h = Globals_HistogramX; h < Globals_HistogramX + Globals_HistogramW; h++)
            {
                int pos = 0;
                for (int i = 0; i < Globals_CameraRepeatHeight; i++)
                {
                    int Offset = h + i * aBuffer.Width;
                    int tmp = BufferPtr[Offset];

                    // The mask is applied after each channel is shifted down, so with a mask of
                    // 0xF0 a channel of 0x37 adds 0x30 = 48 and low-order noise is dropped.
                    int det_b = tmp & HistogramColorMask;
                    int det_g = (tmp >> 8) & HistogramColorMask;
                    int det_r = (tmp >> 16) & HistogramColorMask;

                    pos = pos + det_r + det_g + det_b;
                }
                Globals_HistogramRefXData[h - Globals_HistogramX] = pos;
            }

            // Calculate Vertical Histogram
            for (int v = 0; v < Globals_CameraRepeatHeight; v++)
            {
                // Row profile: the same masked sum, now taken along each row across the histogram
                // column window.
                int pos = 0;
                for (int i = 0; i < Globals_HistogramW; i++)
                {
                    int Offset = v * aBuffer.Width + i + Globals_HistogramX;
                    int tmp = BufferPtr[Offset];

                    int det_b = tmp & HistogramColorMask;
                    int det_g = (tmp >> 8) & HistogramColorMask;
                    int det_r = (tmp >> 16) & HistogramColorMask;

                    pos = pos + det_r + det_g + det_b;
                }
                Globals_HistogramRefYData[v] = pos;
            }

            aBuffer.Unlock();
        }


        // ************************************************************************************

        public unsafe static sRegistration CalculateHistogram(int xpos, int xwidth, Native.ExclusiveNativeBuffer aBuffer, bool bInvalidHistogramRef, int Globals_HistogramX, int Globals_HistogramW, int Globals_CameraRepeatY, int Globals_CameraRepeatHeight, int HistogramColorMask, int Globals_WebMovementMax, int[] Globals_HistogramActXData, int[] Globals_HistogramRefXData, int[] Globals_HistogramXDifference, int[] Globals_HistogramActYData, int[] Globals_HistogramRefYData, int[] Globals_HistogramYDifference, sRegistration aOldRegistrationXY)
        {
            // Finds how far the current frame has moved from the reference. It builds a column
            // profile over a window widened by WebMovementMax on each side, slides the reference
            // over it to get RegX, then builds a row profile at that horizontal offset and slides
            // the reference row profile over it to get RegY.
            int vertLimit = aBuffer.RowsInUse;

            if (aBuffer.IsLocked)
                throw new System.Exception("aBuffer is locked in CalculateHistogram()");

            // With no usable reference profiles, a zero offset is returned and the buffer is never
            // locked.
            if (aBuffer.IsLocked || bInvalidHistogramRef)
            {
                return new sRegistration() { RegX = 0, RegY = 0 };
            }

            aBuffer.Lock();
            System.IntPtr MemPtr = aBuffer.MemoryPtr;

            if (MemPtr == System.IntPtr.Zero)
                throw new System.Exception("Zero pointer!");

            int* BufferPtr = (int*)MemPtr.ToPointer();

            int BufWidth = aBuffer.Width;

            // Calculate Horizontal Histogram
            for (int x = Globals_HistogramX - Globals_WebMovementMax; x < Globals_HistogramX + Globals_HistogramW + Globals_WebMovementMax; x++)
            {
                // The column window runs from HistogramX - WebMovementMax for HistogramW +
                // 2*WebMovementMax columns, and each sum is stored so that index 0 matches the
                // window's leftmost column; HistogramActXData needs that many entries.
                int pos = 0;
                for (int y = 0; y < Globals_CameraRepeatHeight; y++)
                {
                    int Offset = x + y * BufWidth;
                    int tmp = BufferPtr[Offset];

                    int det_b = tmp & HistogramColorMask;
                    int det_g = (tmp >> 8) & HistogramColorMask;
                    int det_r = (tmp >> 16) & HistogramColorMask;

                    pos = pos + det_r + det_g + det_b;
                }
                Globals_HistogramActXData[x - Globals_HistogramX + Globals_WebMovementMax] = pos;
            } // x


            // Show pixel registration result
            for (int x = 0; x < xwidth; x++)
            {
                // Draws a red line xwidth pixels long into the frame at the previous registration,
                // as a marker. A negative RegY is wrapped by adding CameraRepeatHeight so the row
                // index is not negative. The marker stays in the buffer for every later reader.
                int oldRegY = aOldRegistrationXY.RegY < 0 ? aOldRegistrationXY.RegY + Globals_CameraRepeatHeight : aOldRegistrationXY.RegY;
                int offset = oldRegY * BufWidth + x + Globals_HistogramX + aOldRegistrationXY.RegX;
                BufferPtr[offset] = 0x00ff0000; // Red
            }

            // Scores each candidate shift 0..2*WebMovementMax-1 as the sum of absolute differences
            // between the reference column profile and the actual profile read from that shift.
            int diffXsize = 2 * Globals_WebMovementMax;
            for (int x = 0; x < diffXsize; x++)
            {
                int diffcount = 0;
                for (int i = 0; i < Globals_HistogramW; i++)
                {
                    diffcount += System.Math.Abs(Globals_HistogramRefXData[i] - Globals_HistogramActXData[i + x]);
                }
                Globals_HistogramXDifference[x] = diffcount;
            }

            // Picks the lowest score, and on a tie the smallest shift wins because the comparison
            // is strict. The line after this loop recentres the winner, so with WebMovementMax=5 a
            // best shift of 7 gives regX = 2 and a best shift of 0 gives -5.
            int minDiff = Globals_HistogramXDifference[0];
            int minXpos = 0;
            for (int i = 1; i < diffXsize; i++)
            {
                if (Globals_HistogramXDifference[i] < minDiff)
                {
                    minDiff = Globals_HistogramXDifference[i];
                    minXpos = i;
                }
            }

            // Calculate regX
            int regX = minXpos - Globals_WebMovementMax;

            // Calculate Vertical Histogram
            BufferPtr = (int*)MemPtr.ToPointer();
            BufWidth = aBuffer.Width;

            // The row profile uses xwidth columns starting at HistogramX + regX, so the vertical
            // match is taken on horizontally aligned data, and it covers every used row.
            for (int y = 0; y < vertLimit; y++)
            {
                int pos = 0;
                for (int x = 0; x < xwidth; x++)
                {
                    int Offset = y * BufWidth + x + Globals_HistogramX + regX;
                    int tmp = BufferPtr[Offset];

                    int det_b = tmp & HistogramColorMask;
                    int det_g = (tmp >> 8) & HistogramColorMask;
                    int det_r = (tmp >> 16) & HistogramColorMask;

                    pos = pos + det_r + det_g + det_b;
                }
                Globals_HistogramActYData[y] = pos;
            } // y

            // The frame is released here because the rest of the method only works on the managed
            // profile arrays.
            aBuffer.Unlock();

            // Calculate YDifference
            diffXsize = vertLimit - Globals_CameraRepeatHeight;
            // Scores each vertical start 0..RowsInUse-CameraRepeatHeight-1 against the
            // CameraRepeatHeight-long reference row profile; RowsInUse must exceed
            // CameraRepeatHeight for any start to be scored.
            for (int y = 0; y < diffXsize; y++)
            {
                int diffcount = 0;
                for (int i = 0; i < Globals_CameraRepeatHeight; i++)
                {
                    diffcount += System.Math.Abs(Globals_HistogramRefYData[i] - Globals_HistogramActYData[i + y]);
                }
                Globals_HistogramYDifference[y] = diffcount;
            }

            int ydyMinDiff = Globals_HistogramYDifference[0];
            int ydyMinYpos = 0;
            for (int i = 1; i < diffXsize; i++)
            {
                if (Globals_HistogramYDifference[i] < ydyMinDiff)
                {
                    ydyMinDiff = Globals_HistogramYDifference[i];
                    ydyMinYpos = i;
                }
            }

            // Adds the repeat's vertical start and maps the result into a signed range around
            // zero, e.g. CameraRepeatHeight=100, CameraRepeatY=10 and best start 55 give 65, which
            // is above 50, so regY = -35.
            int regY = ydyMinYpos + Globals_CameraRepeatY;
            if (regY > Globals_CameraRepeatHeight / 2) { regY -= Globals_CameraRepeatHeight; }

            return new sRegistration() { RegX = regX, RegY = regY };
        }


        // ************************************************************************************

        public unsafe static void CalculateMinMaxOnCurrentBuffer(Native.ExclusiveNativeBuffer aBuffer, Native.ExclusiveNativeBuffer aMinReferenceBuffer, Native.ExclusiveNativeBuffer aMaxReferenceBuffer, int Globals_GridX, int Globals_GridY, double Globals_LightToleranceBlue, double Globals_LightToleranceGreen, double Globals_LightToleranceRed, double Globals_ColorToleranceBlue, double Globals_ColorToleranceGreen, double Globals_ColorToleranceRed)
        {
            // Builds per-block lower and upper bounds from the current frame. Blocks start at the
            // buffer origin with no registration phase. Each bound is the block average scaled by
            // a relative colour tolerance and widened by an absolute light tolerance, then clamped
            // to 0..255. The min and max buffers are both indexed with the min buffer's width.
            if (aBuffer.IsLocked)
                throw new System.Exception("aBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            if (aMinReferenceBuffer.IsLocked)
                throw new System.Exception("aMinReferenceBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            if (aMaxReferenceBuffer.IsLocked)
                throw new System.Exception("aMaxReferenceBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            aBuffer.Lock();
            aMinReferenceBuffer.Lock();
            aMaxReferenceBuffer.Lock();

            int srcBufWidth = aBuffer.Width;
            int dstBufWidth = aMinReferenceBuffer.Width;

            float gridSize = Globals_GridX * Globals_GridY;

            // Light tolerances are given as fractions of full scale and become channel steps, e.g.
            // 0.02 * 255 = 5.1 truncates to 5.
            int blueLightTol = (int)(Globals_LightToleranceBlue * 255.0);
            int greenLightTol = (int)(Globals_LightToleranceGreen * 255.0);
            int redLightTol = (int)(Globals_LightToleranceRed * 255.0);

            int offsetRow = 0;
            int offsetCol = 0;
            int dstRow = 0, dstCol = 0;
            int vertLimit = aBuffer.RowsInUse;
            // Keeps every block's rows inside the buffer's allocated height, even when RowsInUse
            // reaches the end.
            if (vertLimit >= aBuffer.Height - Globals_GridY) vertLimit = aBuffer.Height - Globals_GridY;

            System.IntPtr srcMemPtr = aBuffer.MemoryPtr;
            System.IntPtr minMemPtr = aMinReferenceBuffer.MemoryPtr;
            System.IntPtr maxMemPtr = aMaxReferenceBuffer.MemoryPtr;

            int* srcBufferPtr = (int*)srcMemPtr.ToPointer();
            int* minRefBufferPtr = (int*)minMemPtr.ToPointer();
            int* maxRefBufferPtr = (int*)maxMemPtr.ToPointer();


            for (int row = offsetRow; row < vertLimit - Globals_GridY; row += Globals_GridY)
            {
                dstCol = 0;
                for (int col = offsetCol; col < aBuffer.Width - Globals_GridX; col += Globals_GridX)
                {
                    int DummyPixel = 0;
                    int blue = 0, green = 0, red = 0;

                    for (int y = 0; y < Globals_GridY; y++)
                    {
                        for (int x = 0; x < Globals_GridX; x++)
                        {
                            DummyPixel = srcBufferPtr[(row + y) * srcBufWidth + col + x];

                            blue += DummyPixel & 0xff;
                            green += (DummyPixel >> 8) & 0xff;
                            red += (DummyPixel >> 16) & 0xff;
                        }
                    }


                    // Worked case: a blue average of 100 with colour tolerance 0.1 and light step
                    // 5 gives low (int)90 - 5 = 85 and high (int)110 + 5 = 115.
                    double BluePixelDiff = blue / (double)gridSize;
                    double GreenPixelDiff = green / (double)gridSize;
                    double RedPixelDiff = red / (double)gridSize;

                    int blueLow = (int)(BluePixelDiff * (1 - Globals_ColorToleranceBlue)) - blueLightTol;
                    if (blueLow < 0) blueLow = 0;

                    int greenLow = (int)(GreenPixelDiff * (1 - Globals_ColorToleranceGreen)) - greenLightTol;
                    if (greenLow < 0) greenLow = 0;

                    int redLow = (int)(RedPixelDiff * (1 - Globals_ColorToleranceRed)) - redLightTol;
                    if (redLow < 0) redLow = 0;

                    DummyPixel = (blueLow & 0xff) + ((greenLow << 8) & 0xff00) + ((redLow << 16) & 0xff0000);
                    // The max buffer is written at this same index, so it must have the same width
                    // as the min buffer.
                    minRefBufferPtr[dstRow * dstBufWidth + dstCol] = DummyPixel;

                    int blueHigh = (int)(BluePixelDiff * (1 + Globals_ColorToleranceBlue)) + blueLightTol;
                    if (blueHigh > 0xff) blueHigh = 0xff;

                    int greenHigh = (int)(GreenPixelDiff * (1 + Globals_ColorToleranceGreen)) + greenLightTol;
                    if (greenHigh > 0xff) greenHigh = 0xff;

                    int redHigh = (int)(RedPixelDiff * (1 + Globals_ColorToleranceRed)) + redLightTol;
                    if (redHigh > 0xff) redHigh = 0xff;

                    DummyPixel = blueHigh | (greenHigh << 8) | (redHigh << 16);
                    maxRefBufferPtr[dstRow * dstBufWidth + dstCol] = DummyPixel;

                    dstCol++;
                }
                dstRow++;
            }


            // Both bound buffers record the same block grid size, which is what
            // CalculateInspectionZones and CalculateDefectImage later scan.
            aMinReferenceBuffer.RowsInUse = dstRow;
            aMaxReferenceBuffer.RowsInUse = dstRow;
            aMinReferenceBuffer.ColumnsInUse = dstCol;
            aMaxReferenceBuffer.ColumnsInUse = dstCol;

            aBuffer.Unlock();
            aMinReferenceBuffer.Unlock();
            aMaxReferenceBuffer.Unlock();
        }


        // ************************************************************************************

        public unsafe static void CalculateWhtBalLUT(Native.ExclusiveNativeBuffer Globals_WhiteBalBuffer, string Globals_pathRenlatixConfig, string Globals_WhiteBalanceFileName, int Globals_WhiteBalBlueAverage, int Globals_WhiteBalGreenAverage, int Globals_WhiteBalRedAverage, bool aVMirror, bool aHMirror, int aHShift, int aVShift)
        {
            // Loads the white-balance image from the config folder, fills the buffer from it with
            // the given mirroring and shifts, then turns each channel of each pixel into a gain
            // byte. A missing file throws FileNotFoundException before the buffer is touched.
            string WhiteBalConfigPath = System.IO.Path.Combine(Globals_pathRenlatixConfig, Globals_WhiteBalanceFileName);
            if (!System.IO.File.Exists(WhiteBalConfigPath))
                throw new System.IO.FileNotFoundException("CalculateWhtBalLUT: File not found", WhiteBalConfigPath);

            System.Drawing.Bitmap StartWhiteBalanceBitmap = new System.Drawing.Bitmap(WhiteBalConfigPath);
            System.Drawing.Rectangle bitmapsize = new System.Drawing.Rectangle(0, 0, Globals_WhiteBalBuffer.Width, Globals_WhiteBalBuffer.Height);

            // Convert Bitmap to native buffer
            Globals_WhiteBalBuffer.FromBitmap(StartWhiteBalanceBitmap, aVMirror, aHMirror, aHShift, aVShift);
            // Once FromBitmap has returned, the bitmap is disposed and all further work uses the
            // native buffer.
            StartWhiteBalanceBitmap.Dispose();

            // Calculate White Bitmap
            Globals_WhiteBalBuffer.Lock();
            {
                System.IntPtr MemPtr = Globals_WhiteBalBuffer.MemoryPtr;
                int buffWidth = Globals_WhiteBalBuffer.Width;

                int* BufferPtr = (int*)MemPtr.ToPointer();

                for (int y = 0; y < Globals_WhiteBalBuffer.Height; y++)
                {
                    for (int x = 0; x < Globals_WhiteBalBuffer.Width; x++)
                    {
                        int Offset = y * buffWidth + x;
                        uint tmp = (uint)BufferPtr[Offset];

                        uint bb = tmp & 0xff;
                        // Each channel is floored at 1 so that the division below can never be by
                        // zero.
                        if (bb < 1) bb = 1;

                        uint bg = (tmp >> 8) & 0xff;
                        if (bg < 1) bg = 1;

                        uint br = (tmp >> 16) & 0xff;
                        if (br < 1) br = 1;

                        // A gain of 128 means the pixel already equals the target average, e.g.
                        // average 200 over a channel of 160 gives 25600/160 = 160, and over a
                        // channel of 100 gives 256, which is clamped to 255.
                        bb = (uint)((Globals_WhiteBalBlueAverage * 128) / (float)bb);
                        if (bb > 0xff) bb = 0xff;

                        bg = (uint)((Globals_WhiteBalGreenAverage * 128) / (float)bg);
                        if (bg > 0xff) bg = 0xff;

                        br = (uint)((Globals_WhiteBalRedAverage * 128) / (float)br);
                        if (br > 0xff) br = 0xff;

                        // The gains are written back in place in the same blue/green/red layout,
                        // replacing the image values.
                        BufferPtr[Offset] = (int)((br * 0x10000) + (bg * 0x100) + bb);
                    }
                }
            }

            Globals_WhiteBalBuffer.Unlock();
        }


        // ************************************************************************************

        // Calculate effective image skew

        public static int[,] CalculateSkewLUT(int aWidth, int aHeight, int aLeftPerc, int aRightPerc)
        {
            // Returns a [row, column] table of horizontal offsets per pixel. For each row a left
            // offset L and a non-positive right offset R are found from the percentages. The
            // percentage of (aHeight - y) is used when positive and the percentage of y otherwise,
            // so the offset fades out toward the bottom or toward the top. Offsets are then spread
            // linearly across the row.
            int[,] newSkewLUT = new int[aHeight, aWidth];

            float aLeft = aLeftPerc / 100f;
            float aRight = aRightPerc / 100f;

            for (int y = 0; y < aHeight; y++)
            {
                int aLeftPX, aRightPX;
                if (aLeft > 0) aLeftPX = System.Math.Abs((int)((float)(aHeight - y) * aLeft)); else aLeftPX = System.Math.Abs((int)((float)y * aLeft));
                if (aRight > 0) aRightPX = -System.Math.Abs((int)((float)(aHeight - y) * aRight)); else aRightPX = -System.Math.Abs((int)((float)y * aRight));

                // The span between the two offsets, e.g. width 100, L = 20 and R = 0 give w = 80.
                int w = (int)((float)aWidth - (float)aLeftPX + (float)aRightPX);

                for (int x = 0; x < aWidth; x++)
                {
                    // Interpolates from about L near column L toward R at column L + w. With width
                    // 100, height 100, left 20% and y = 0, x = 20 gives (0.5/80)*(-20)+20 =
                    // 19.875, truncated to 19.
                    newSkewLUT[y, x] = (int)(((x - aLeftPX + 0.5f) / (float)w) * (-aLeftPX + aRightPX) + aLeftPX);

                    // An offset that would move a read outside the row, in either direction, is
                    // replaced by 0; in the same case x = 10 gives 22, and 10 - 22 < 0, so it
                    // becomes 0.
                    if (x - newSkewLUT[y, x] < 0) newSkewLUT[y, x] = 0;
                    if (x + newSkewLUT[y, x] > aWidth - 1) newSkewLUT[y, x] = 0;
                }
            }

            return newSkewLUT;
        }


        // ************************************************************************************

        public unsafe static void CalculateInspectionZones(Native.ExclusiveNativeBuffer aInspectionZonesBuffer, Native.ExclusiveNativeBuffer aMinReferenceBuffer, Native.ExclusiveNativeBuffer aMaxReferenceBuffer, int Globals_ImagesPerLane, int Globals_NoOfLanes, int Globals_GridX, int Globals_LeftPadding, float Globals_UserControlWindowScaleWidth, LANEstruc[] Globals_lane)
        {
            // Labels each block of the reference grid with the lane it falls in and the band of
            // rows it belongs to. Blocks outside every enabled lane are left 0. The lane array is
            // read at n + 1, so it needs NoOfLanes + 1 entries.
            aInspectionZonesBuffer.Lock();
            System.IntPtr aImgInspectionZonesPtr = aInspectionZonesBuffer.MemoryPtr;
            int* aInsZonesBuffPtr = (int*)aImgInspectionZonesPtr.ToPointer();

            for (int row = 0; row < aMinReferenceBuffer.RowsInUse; row++)
            {
                // Rows are split into ImagesPerLane*2 equal bands whose index goes into bits 5-7,
                // e.g. 120 rows and 3 images per lane give bands of 20 rows, so row 45 is band 2,
                // stored as 0x40. RowsInUse below ImagesPerLane*2 makes the band height 0 and the
                // division throws.
                int currImgNo = ((row / (aMinReferenceBuffer.RowsInUse / (Globals_ImagesPerLane * 2)) << 5) & 0xe0);
                for (int col = 0; col < aMinReferenceBuffer.ColumnsInUse; col++)
                {
                    aInsZonesBuffPtr[row * aInspectionZonesBuffer.Width + col] = 0;

                    for (int n = 0; n < Globals_NoOfLanes; n++)
                    {
                        // Maps the block column back to a screen x position, e.g. GridX 4,
                        // LeftPadding 20 and scale 0.5 put column 30 at (120 - 20) * 0.5 = 50.
                        int pixelX = (int)(((col * Globals_GridX) - Globals_LeftPadding) * Globals_UserControlWindowScaleWidth);
                        // Both lane edges are inclusive, so a block on a shared edge matches two
                        // lanes and the higher lane, checked later, wins.
                        if (pixelX >= Globals_lane[n].left_pos && pixelX <= Globals_lane[n + 1].left_pos && (Globals_lane[n].enabled))
                        {
                            // The low bits hold the one-based lane number, so 0 keeps meaning "no
                            // lane".
                            aInsZonesBuffPtr[row * aInspectionZonesBuffer.Width + col] = (n + 1) | currImgNo;
                        }
                    } // n = 0 .. Globals_NoOfLanes
                }
            } // row = 0 .. aMinReferenceBuffer.RowsInUse

            // The zone map takes the reference grid's size so the defect scan can read it with the
            // same indices.
            aInspectionZonesBuffer.RowsInUse = aMinReferenceBuffer.RowsInUse;
            aInspectionZonesBuffer.ColumnsInUse = aMinReferenceBuffer.ColumnsInUse;

            aInspectionZonesBuffer.Unlock();
        }


        // ************************************************************************************

        public unsafe static void CalculateDefectImage(int RegX, int RegY, int[,] InspectionResults, Native.ExclusiveNativeBuffer aDefectBuffer, Native.ExclusiveNativeBuffer aLiveAverageBuffer, Native.ExclusiveNativeBuffer aInspectionZonesBuffer, Native.ExclusiveNativeBuffer aMinReferenceBuffer, Native.ExclusiveNativeBuffer aMaxReferenceBuffer, int Globals_SearchRadius, int Globals_GridX, int Globals_GridY, int Globals_DefectsInRadius)
        {
            // Compares the live block averages with the min/max bands and writes one defect pixel
            // per block. Each channel is counted over a (2*SearchRadius+1) square window, and hits
            // inside labelled zones are tallied in InspectionResults. If the defect buffer is
            // already locked, it is unlocked and nothing is scanned.
            if (aDefectBuffer.IsLocked)
            {
                aDefectBuffer.Unlock();
                return;
            }

            aLiveAverageBuffer.Lock();
            aDefectBuffer.Lock();
            aMinReferenceBuffer.Lock();
            aMaxReferenceBuffer.Lock();
            aInspectionZonesBuffer.Lock();

            // Scan to the smallest buffer
            int smallerHeight = aLiveAverageBuffer.RowsInUse;
            // The scan covers only blocks present in both the live average and the reference, and
            // the defect buffer records that extent.
            if (aMinReferenceBuffer.RowsInUse < smallerHeight)
                smallerHeight = aMinReferenceBuffer.RowsInUse;

            int smallerWidth = aLiveAverageBuffer.ColumnsInUse;
            if (aMinReferenceBuffer.ColumnsInUse < smallerWidth)
                smallerWidth = aMinReferenceBuffer.ColumnsInUse;

            aDefectBuffer.ColumnsInUse = smallerWidth;
            aDefectBuffer.RowsInUse = smallerHeight;

            int srcWidth = aLiveAverageBuffer.Width;
            int dstWidth = aDefectBuffer.Width;

            System.IntPtr srcMemPtr = aLiveAverageBuffer.MemoryPtr;
            System.IntPtr dstMemPtr = aDefectBuffer.MemoryPtr;
            System.IntPtr minMemPtr = aMinReferenceBuffer.MemoryPtr;
            System.IntPtr maxMemPtr = aMaxReferenceBuffer.MemoryPtr;
            System.IntPtr inspMemPtr = aInspectionZonesBuffer.MemoryPtr;

            int shiftX;
            // A negative registration moves reads in the reference and zone buffers forward by
            // whole blocks, e.g. RegX = -5 with GridX = 4 gives -5/4 = -1 (truncated toward zero),
            // so shiftX = 2; those buffers need that many spare rows and columns.
            if (RegX >= 0)
                shiftX = 0;
            else
                shiftX = -(RegX / Globals_GridX) + 1;

            int shiftY;
            if (RegY >= 0)
                shiftY = 0;
            else
                shiftY = -(RegY / Globals_GridY) + 1;

            int* srcBufferPtr = (int*)srcMemPtr.ToPointer();
            int* minRefBufferPtr = (int*)minMemPtr.ToPointer();
            int* maxRefBufferPtr = (int*)maxMemPtr.ToPointer();
            int* dstBufferPtr = (int*)dstMemPtr.ToPointer();
            int* inspBufferPtr = (int*)inspMemPtr.ToPointer();

            // Blocks within SearchRadius of the edge are skipped so the window stays inside the
            // scanned extent, and the defect buffer is not written there.
            for (int y = Globals_SearchRadius; y < smallerHeight - Globals_SearchRadius; y++)
            {
                for (int x = Globals_SearchRadius; x < smallerWidth - Globals_SearchRadius; x++)
                {
                    int indexB = 0, indexG = 0, indexR = 0;

                    // Counts, per channel, how many window blocks fall outside their band; with
                    // SearchRadius 1 the window has 9 blocks.
                    for (int k = -Globals_SearchRadius; k <= Globals_SearchRadius; k++)
                    {
                        for (int l = -Globals_SearchRadius; l <= Globals_SearchRadius; l++)
                        {
                            int srcPixel = srcBufferPtr[(y + k) * aLiveAverageBuffer.Width + x + l];
                            int b = srcPixel & 0xff;
                            int g = (srcPixel >> 8) & 0xff;
                            int r = (srcPixel >> 16) & 0xff;

                            int minRefPixel = minRefBufferPtr[(shiftY + y + k) * aMinReferenceBuffer.Width + shiftX + x + l];
                            int bl = minRefPixel & 0xff;
                            int gl = (minRefPixel >> 8) & 0xff;
                            int rl = (minRefPixel >> 16) & 0xff;

                            int maxRefPixel = maxRefBufferPtr[(shiftY + y + k) * aMaxReferenceBuffer.Width + shiftX + x + l];
                            int bh = maxRefPixel & 0xff;
                            int gh = (maxRefPixel >> 8) & 0xff;
                            int rh = (maxRefPixel >> 16) & 0xff;

                            if (b > bh || b < bl) indexB++;
                            if (g > gh || g < gl) indexG++;
                            if (r > rh || r < rl) indexR++;
                        }
                    }

                    // A channel is flagged 255 only when enough window blocks are out of band,
                    // e.g. with DefectsInRadius 3 a count of 2 gives 0.
                    if (indexB >= Globals_DefectsInRadius) indexB = 0xff; else indexB = 0;
                    if (indexG >= Globals_DefectsInRadius) indexG = 0xff; else indexG = 0;
                    if (indexR >= Globals_DefectsInRadius) indexR = 0xff; else indexR = 0;

                    // Decodes the zone label: the low five bits become the first InspectionResults
                    // index plus one, and bits 5-7 become the second index.
                    int inspIndex = inspBufferPtr[(shiftY + y) * aInspectionZonesBuffer.Width + shiftX + x];
                    int lane = (inspIndex >> 5) & 0x07;
                    int image = inspIndex & 0x1F;

                    if (image > 0)
                    {
                        // Always show defect image in aDefectBuffer
                        int defectPixel = indexB + ((indexG << 8) & 0xff00) + ((indexR << 16) & 0xff0000);
                        // Inside a labelled zone the flag pixel is always written, even when no
                        // channel is flagged.
                        dstBufferPtr[y * aDefectBuffer.Width + x] = defectPixel;

                        // Evaluate and save defects only in region of interest
                        if (defectPixel > 0)
                        {
                            // One count per block with any flagged channel, so InspectionResults
                            // must cover every zone label that occurs.
                            InspectionResults[image - 1, lane]++;
                        }
                    }
                    else
                    {
                        // Blocks outside every zone are cleared so no marks are left from earlier
                        // frames.
                        dstBufferPtr[y * aDefectBuffer.Width + x] = 0;
                    }
                }
            }

            aLiveAverageBuffer.Unlock();
            aDefectBuffer.Unlock();
            aMinReferenceBuffer.Unlock();
            aMaxReferenceBuffer.Unlock();
            aInspectionZonesBuffer.Unlock();
        }
    }
}

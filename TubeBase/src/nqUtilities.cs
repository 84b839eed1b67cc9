/*
 * Moves native pixel buffers into managed form: into a Bitmap for display or BMP saving, or into
 * another buffer by a raw word copy. The saving helpers build on CreateBitmapFromBuffer or the
 * buffer's own ToBitmap and write the result to disk.
 */
using System.Drawing;
using System.Windows.Forms;
using Imaging = System.Drawing.Imaging;

namespace TubeBase
{
    // ************************************************************************************

    public static class nqUtilities
    {
        // create new bitmap and translate 'aSrcBuffer' to image format

        public unsafe static System.Drawing.Bitmap CreateBitmapFromBuffer(int DestWidth, int DestHeight, int SrcLeftBound, Native.ExclusiveNativeBuffer aSrcBuffer)
        {
            // The bitmap covers only the used extent of the buffer, and 32bppRgb matches the
            // buffer's one-int-per-pixel layout so values copy unchanged.
            Bitmap newBitmap = new Bitmap(aSrcBuffer.ColumnsInUse, aSrcBuffer.RowsInUse, Imaging.PixelFormat.Format32bppRgb);

            Rectangle bitmapsize = new Rectangle(0, 0, aSrcBuffer.ColumnsInUse, aSrcBuffer.RowsInUse);
            Imaging.BitmapData bmpData = newBitmap.LockBits(bitmapsize, Imaging.ImageLockMode.WriteOnly, newBitmap.PixelFormat);

            aSrcBuffer.Lock();

            System.IntPtr srcPtr = aSrcBuffer.MemoryPtr;
            System.IntPtr dstPtr = bmpData.Scan0;
            int* dstBufferPtr = (int*)dstPtr.ToPointer();
            int* srcBufferPtr = (int*)srcPtr.ToPointer();

            for (int y = 0; y < aSrcBuffer.RowsInUse; y++)
            {
                for (int x = 0; x < aSrcBuffer.ColumnsInUse; x++)
                {
                    // The source row stride is the buffer's full Width, and SrcLeftBound shifts
                    // every read to the right by that many columns.
                    int srcOffset = aSrcBuffer.Width * y + x + SrcLeftBound;
                    // For 32 bits per pixel the locked stride is Width * 4 bytes, so the bitmap
                    // width works as the row stride in ints.
                    int dstOffset = newBitmap.Width * y + x;

                    dstBufferPtr[dstOffset] = srcBufferPtr[srcOffset];
                }
            }

            aSrcBuffer.Unlock();

            newBitmap.UnlockBits(bmpData);

            return newBitmap;
        }


        // ************************************************************************************

        public unsafe static void CopyBuffer(Native.ExclusiveNativeBuffer srcBuffer, Native.ExclusiveNativeBuffer dstBuffer)
        {
            // Pixels are copied as 64-bit words holding two pixels each, so a row is Width/2
            // words; the same stride is used for both buffers, so they must share a width.
            int halfBuffLen = dstBuffer.Width / 2;

            srcBuffer.Lock();
            dstBuffer.Lock();

            System.IntPtr dstMemPtr = dstBuffer.MemoryPtr;
            System.IntPtr srcMemPtr = srcBuffer.MemoryPtr;

            long* dstBufferPtr = (long*)dstMemPtr.ToPointer();
            long* srcBufferPtr = (long*)srcMemPtr.ToPointer();

            // Every used row is copied across its full width, not just ColumnsInUse, and the used
            // extent is then taken over.
            for (long y = 0; y < srcBuffer.RowsInUse; y++)
            {
                for (long x = 0; x < halfBuffLen; x++)
                {
                    long offset = halfBuffLen * y + x;

                    dstBufferPtr[offset] = srcBufferPtr[offset];
                }
            }

            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }


        // ************************************************************************************

        public static void SaveWhtBalLUT(Native.ExclusiveNativeBuffer Globals_WhiteBalBuffer, string Globals_pathDebugLog)
        {
            // Any failure to convert or save is reported in a message box instead of being thrown
            // to the caller.
            try
            {
                System.Drawing.Bitmap img = Globals_WhiteBalBuffer.ToBitmap();
                img.Save(System.IO.Path.Combine(Globals_pathDebugLog, "WhiteBalLut.bmp"), Imaging.ImageFormat.Bmp);
                img.Dispose();
            }
            catch
            {
                MessageBox.Show("Debug Image " + Globals_pathDebugLog + "WhiteBalLUT.bmp could not be generated");
            }
        }


        // ************************************************************************************

        public static void SaveBuffer(Native.ExclusiveNativeBuffer aBuffer, string aPath, string aFileName)
        {
            // Writes the buffer's used extent as a BMP; unlike SaveWhtBalLUT, any exception
            // reaches the caller.
            System.Drawing.Bitmap img = CreateBitmapFromBuffer(aBuffer.ColumnsInUse, aBuffer.RowsInUse, 0, aBuffer);
            img.Save(System.IO.Path.Combine(aPath, aFileName), Imaging.ImageFormat.Bmp);
            img.Dispose();
        }
    }
}

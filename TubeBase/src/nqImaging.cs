/*
 * Copies a band of image rows from pLast into an exclusive native buffer, moving one 64-bit long
 * at a time as a double pixel, so a row of aStripeWidth pixels spans aStripeWidth/2 longs. Source
 * rows are read at their own row position and written at a row offset in the destination. The
 * white-balance variant also scales six bytes of each long by matching bytes from a second buffer.
 * Each method locks its buffers before the copy and unlocks them after it.
 */
using System;
using Native;
using Utilities;

namespace TubeBase {
  public static partial class nqImaging {
    // ***************************************************************
    // *** CopyStripe
    // ***************************************************************
    public static void CopyStripe(ExclusiveNativeBuffer aBuffer, int aStripeWidth, int aDoubleRepeatLineCounter, int stripe_y_start, int stripe_y_end_plus_1, IntPtr pLast) {
      unsafe {
        aBuffer.Lock();
        IntPtr pCurrent = aBuffer.MemoryPtr;
        long x;
        long y;  
        // Integer division drops an odd last pixel; for example, a width of 4096 gives 2048 longs
        // per row.
        long aStripe2 = aStripeWidth / 2;
        // Shifts the whole write area down by aDoubleRepeatLineCounter rows; for example, a
        // counter of 3 with 2048 longs per row starts writing at long 6144.
        long bias = aDoubleRepeatLineCounter * aStripe2;
        long* pWrite = ((long*)pCurrent.ToPointer()) + bias;
        long* pRead = (long*)(void*)pLast;
        for (y = stripe_y_start; y < stripe_y_end_plus_1; y++) {
          for (x = 0; x < aStripe2; x++) {
            long doublePixelIndexRead = y * aStripe2 + x;
            // The destination row is counted from stripe_y_start, so source row stripe_y_start
            // lands on the first biased row.
            long doublePixelIndexWrite = (y - stripe_y_start) * aStripe2  + x;
            pWrite[doublePixelIndexWrite] = pRead[doublePixelIndexRead];
          }
        }
        aBuffer.Unlock();
      }
    }

    // ***************************************************************
    // *** CopyStripeWithWhiteBallance
    // ***************************************************************
    public static void CopyStripeWithWhiteBallance(ExclusiveNativeBuffer aBuffer, ExclusiveNativeBuffer aWhiteBalBuffer, int aStripeWidth, int aDoubleRepeatLineCounter, int aSensorHeight, int aCameraStripeHeight, int aStripeOffset, int stripe_y_start, int stripe_y_end_plus_1, IntPtr pLast) {
      unsafe {
        aBuffer.Lock();
        aWhiteBalBuffer.Lock();
        IntPtr pCurrent = aBuffer.MemoryPtr;
        IntPtr pWhiteBalCurrent = aWhiteBalBuffer.MemoryPtr;
        long x;
        long y;  
        long aStripe2 = aStripeWidth / 2;
        long bias = aDoubleRepeatLineCounter * aStripe2;
        long* pWrite = ((long*)pCurrent.ToPointer()) + bias;
        long* pRead = (long*)(void*)pLast;
        long * pWhiteBal = (long *)pWhiteBalCurrent.ToPointer();
        // Centres the camera stripe within the sensor height, adds aStripeOffset, and halves the
        // result to count double-pixel rows; for example, 2160, 869 and 0 give 645 >> 1, which is
        // 322 rows.
        long white_bal_vertical_offset = (((aSensorHeight - aCameraStripeHeight) / 2 + aStripeOffset) >> 1) * aWhiteBalBuffer.Width;
        // Example: data double stripes height (aLines) = 2160/2 = 1080. 1080 - 869 = 211, 211/2 = 105
        // offset by 105 when using aCameraStripeHeight of 869
        // Example with different ShrinkVertically for stripe2 that has 423 height next two lines
        // 2160 - 423 = 1737. 1737/2 = 868.5. Truncate to 868, 868 / 2 = 434
        // Offset rest by 434 for stripe two when using aCameraStripeHeight of 432.
        for (y = stripe_y_start; y < stripe_y_end_plus_1; y++) {
          for (x = 0; x < aStripe2; x++) {
          	unsafe {
          		unchecked {
              	long doublePixelIndexRead = y * aStripe2 + x;
              	long doublePixelIndexWrite = (y - stripe_y_start) * aStripe2  + x;

              	byte p0, p1, p2, p3, p4, p5, w0, w1, w2, w3, w4, w5;
              	// Only bytes 0-2 and 4-6 are kept; bytes 3 and 7 are written back as zero.
              	long tmp = pRead[doublePixelIndexRead];
              	p0 = (byte)tmp;
              	p1 = (byte)(tmp >> 8);
              	p2 = (byte)(tmp >> 16);
              	p3 = (byte)(tmp >> 32);
              	p4 = (byte)(tmp >> 40);
              	p5 = (byte)(tmp >> 48);
              	// The white-balance value is indexed by source position plus the vertical offset,
              	// not by destination position.
              	tmp = pWhiteBal[doublePixelIndexRead + white_bal_vertical_offset];
              	w0 = (byte)tmp;
              	w1 = (byte)(tmp >> 8);
              	w2 = (byte)(tmp >> 16);
              	w3 = (byte)(tmp >> 32);
              	w4 = (byte)(tmp >> 40);
              	w5 = (byte)(tmp >> 48);
              	// The gain is fixed-point with 128 as unity. Clamping to 32767 keeps the result of
              	// >> 7 within 255: 200 * 160 = 32000 gives 250, and 255 * 255 clamps and gives
              	// 255.
              	int dummy = p0 * w0;
              	if (dummy > 32767) dummy = 32767;
              	p0 = (byte)(dummy >> 7);
              	dummy = p1 * w1;
              	if (dummy > 32767) dummy = 32767;
              	p1 = (byte)(dummy >> 7);
              	dummy = p2 * w2;
              	if (dummy > 32767) dummy = 32767;
              	p2 = (byte)(dummy >> 7);
              	dummy = p3 * w3;
              	if (dummy > 32767) dummy = 32767;
              	p3 = (byte)(dummy >> 7);
              	dummy = p4 * w4;
              	if (dummy > 32767) dummy = 32767;
              	p4 = (byte)(dummy >> 7);
              	dummy = p5 * w5;
              	if (dummy > 32767) dummy = 32767;
              	p5 = (byte)(dummy >> 7);
              	pWrite[doublePixelIndexWrite] = p0 + p1 * 0x100 + p2 * 0x10000 + p3 * 0x100000000 + p4 * 0x10000000000 + p5 * 0x1000000000000;
          		}	// unchecked
          	}	// unsafe
          }
        }
        // Unlocks in the reverse order of locking.
        aWhiteBalBuffer.Unlock();
        aBuffer.Unlock();
      }
    }
  }
}

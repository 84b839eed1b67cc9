using System;

namespace TubeInterop
{
    /// <summary>
    /// The C runtime's memory copy, done in managed code (no C runtime library is called).
    /// </summary>
    public static class MSVCRT
    {
        /// <summary>
        /// Copies aCount bytes from aSource to aDestination (the areas must not overlap).
        /// </summary>
        public static unsafe void MemCpy(IntPtr aDestination, IntPtr aSource, ulong aCount)
        {
            Buffer.MemoryCopy(aSource.ToPointer(), aDestination.ToPointer(), aCount, aCount);
        }
    }
}

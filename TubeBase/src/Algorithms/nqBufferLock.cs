using System;
using System.Linq;

using Native;

namespace TubeBase
{
    /// <summary>
    /// Holds the locks of the buffers an algorithm reads and writes while it runs (each distinct
    /// buffer once), and releases them when disposed, also after an exception. A buffer that is
    /// locked already throws, as Lock does.
    /// </summary>
    public sealed class nqBufferLock : IDisposable
    {
        private readonly ExclusiveNativeBuffer[] buffers;

        public nqBufferLock(params ExclusiveNativeBuffer[] aBuffers)
        {
            buffers = aBuffers.Where(b => b != null).Distinct().ToArray();
            int locked = 0;
            try
            {
                for (; locked < buffers.Length; locked++)
                    buffers[locked].Lock();
            }
            catch
            {
                for (int i = 0; i < locked; i++)
                    buffers[i].Unlock();
                throw;
            }
        }

        /// <summary>
        /// The channels of tuples (gray too where there is one).
        /// </summary>
        public static ExclusiveNativeBuffer[] Channels(params ExclusiveNativeBufferRGBTuple[] aTuples)
        {
            return aTuples.SelectMany(t => new[] { t.R, t.G, t.B, (t as ExclusiveNativeBufferGrRGBTuple)?.Gray }).ToArray();
        }

        /// <summary>
        /// Row aRow of a buffer held locked, as bytes (a compact byte channel: one byte a pixel).
        /// </summary>
        public static unsafe byte* Row(ExclusiveNativeBuffer aBuffer, int aRow)
        {
            return (byte*)aBuffer.MemoryPtr + (long)aRow * aBuffer.Stride;
        }

        public void Dispose()
        {
            foreach (var buffer in buffers)
                buffer.Unlock();
        }
    }
}

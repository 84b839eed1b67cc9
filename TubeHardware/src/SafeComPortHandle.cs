/*
 * Wraps a native serial-port handle so the runtime's safe-handle mechanism closes it. Before
 * closing, ReleaseHandle cancels pending I/O, aborts and purges both the transmit and receive
 * queues, and clears the port's error state. Memory barriers separate these steps so their memory
 * accesses are not reordered.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace TubeHardware
{
    [System.Security.SecurityCritical()]
    public class SafeComPortHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private const uint PURGE_TXABORT = 0x0001;
        private const uint PURGE_RXABORT = 0x0002;
        private const uint PURGE_TXCLEAR = 0x0004;
        private const uint PURGE_RXCLEAR = 0x0008;

        private SafeComPortHandle() : base(true) { }


        public SafeComPortHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Despite the parameter name, the argument is the handle itself. This constructor always
        /// takes ownership, so the handle is closed when the instance is released.
        /// </summary>
        public SafeComPortHandle(IntPtr ownsHandle) : base(true)
        {
            SetHandle(ownsHandle);
        }

        [System.Security.SecurityCritical()]
        protected override bool ReleaseHandle()
        {
            Thread.MemoryBarrier();

            nqSerialPortFixer.CancelIo(handle);
            Thread.MemoryBarrier();
            // The four flags together abort pending reads and writes and discard both queues, so
            // no queued data outlives the close.
            nqSerialPortFixer.PurgeComm(handle,
                      PURGE_TXABORT |
                      PURGE_TXCLEAR |
                      PURGE_RXABORT |
                      PURGE_RXCLEAR);
            nqSerialPortFixer.ClearCommError(handle, IntPtr.Zero, IntPtr.Zero);
            Thread.MemoryBarrier();

            return TubeInterop.Kernel32.CloseHandle(handle);
        }
    }
}

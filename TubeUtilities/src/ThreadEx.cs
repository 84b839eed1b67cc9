using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace TubeUtilities.IO
{
    public static class ThreadEx
    {
        /// <summary>
        /// Waits up to timeoutMs for the thread to end while the calling thread's dispatcher keeps
        /// running its queued work, so a thread that waits in Dispatcher.Invoke on the caller can
        /// finish. False when the thread is still running after the timeout.
        /// </summary>
        public static bool JoinWithPumping(Thread thread, int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!thread.Join(10))
            {
                if (waited.ElapsedMilliseconds >= timeoutMs)
                    return false;
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            return true;
        }
    }
}

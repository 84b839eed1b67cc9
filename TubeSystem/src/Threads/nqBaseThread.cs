namespace TubeSystem
{
    /// <summary>
    /// Common ground of the worker threads: ending one from outside.
    /// </summary>
    public abstract class nqBaseThread
    {
        public abstract void Start();

        /// <summary>
        /// Waits up to aMaxTerminateTime_ms for the thread's body to return after it was asked to
        /// stop, aborts it if it has not, and clears the reference. True when it had to be aborted.
        /// </summary>
        public static bool TerminateThread(ref nqThread aThread, int aMaxTerminateTime_ms)
        {
            bool aborted = false;
            if (aThread != null)
            {
                if (!aThread.Thread.Join(aMaxTerminateTime_ms))
                {
                    aThread.Thread.Abort();
                    aborted = true;
                }
                aThread = null;
            }
            return aborted;
        }
    }
}

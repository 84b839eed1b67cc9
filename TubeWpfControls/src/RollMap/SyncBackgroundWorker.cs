using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// The background worker of a roll-map renderer: its DoWork loop runs until cancelled and can be
    /// paused and resumed from any thread. A window handed to SetClosePendig is closed on its own
    /// dispatcher once the loop has completed, so a window never closes under a running renderer.
    /// </summary>
    public class SyncBackgroundWorker : BackgroundWorker
    {
        private readonly ManualResetEvent running = new ManualResetEvent(true);
        private readonly object stateLock = new object();
        private Window closePending;
        private volatile bool completed = true;

        /// <summary>
        /// Held by the loop while it works; Pause waits for it, so nothing is read after Pause returns.
        /// </summary>
        public readonly object WorkLock = new object();

        public SyncBackgroundWorker()
        {
            WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// True while the loop does not run: before it is started and once it has ended.
        /// </summary>
        public bool Completed { get { return completed; } }

        /// <summary>
        /// True while the loop runs, is not paused and is not asked to stop.
        /// </summary>
        public bool IsWorking { get { return !completed && !CancellationPending && running.WaitOne(0); } }

        /// <summary>
        /// Starts the loop unless it runs already.
        /// </summary>
        public void Start()
        {
            lock (stateLock)
            {
                if (IsBusy)
                    return;
                completed = false;
            }
            RunWorkerAsync();
        }

        public new void CancelAsync()
        {
            if (IsBusy)
                base.CancelAsync();
            running.Set();
        }

        /// <summary>
        /// Holds the loop before its next pass and waits until the pass in progress has ended.
        /// </summary>
        public void Pause()
        {
            running.Reset();
            lock (WorkLock) { }
        }

        public void Resume()
        {
            running.Set();
        }

        /// <summary>
        /// For the loop: waits up to the given time while paused; true when it may work.
        /// </summary>
        public bool WaitWhilePaused(int milliseconds)
        {
            return running.WaitOne(milliseconds) && !CancellationPending;
        }

        /// <summary>
        /// Closes the window once the loop has completed; at once (on the window's dispatcher) when it has.
        /// </summary>
        public void SetClosePendig(Window window)
        {
            lock (stateLock)
            {
                if (!completed)
                {
                    closePending = window;
                    return;
                }
            }
            window.Dispatcher.BeginInvoke(new Action(window.Close));
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            Window window;
            lock (stateLock)
            {
                completed = true;
                window = closePending;
                closePending = null;
            }
            base.OnRunWorkerCompleted(e);
            if (window != null)
                window.Dispatcher.BeginInvoke(new Action(window.Close));
        }
    }
}

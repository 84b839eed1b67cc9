using System.Threading;

namespace TubeSystem
{
    /// <summary>
    /// A worker thread made by a thread factory; the factory counts it as running from Start until
    /// its body returns. Its stop continuation, if any, runs on the thread after the body. Body and
    /// continuation see the synchronization context of the thread that made it, through which they
    /// post their results and errors to that thread.
    /// </summary>
    public class nqThread : nqBaseThread
    {
        private static int lastSequencyID;
        private readonly Thread thread;
        private readonly nqThreadBody body;
        private readonly nqThreadFactoryBase factory;
        private readonly nqThreadStop stop;
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        /// <summary>
        /// Numbers every thread made, across all factories, from 1; the body gets it as its id.
        /// </summary>
        public readonly int uniqueSequencyID;

        internal nqThread(nqThreadBody aBody, nqThreadFactoryBase aFactory, nqThreadStop aStop = null)
        {
            body = aBody;
            stop = aStop;
            factory = aFactory;
            uniqueSequencyID = Interlocked.Increment(ref lastSequencyID);
            thread = new Thread(Run) { IsBackground = true, Name = aFactory.GetType().Name + " " + uniqueSequencyID };
        }

        internal Thread Thread
        {
            get { return thread; }
        }

        public override void Start()
        {
            factory.ThreadStarted();
            thread.Start();
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                body(uniqueSequencyID);
            }
            finally
            {
                factory.ThreadEnded();
            }
            stop?.Invoke(uniqueSequencyID);
        }
    }

    /// <summary>
    /// Makes the threads of one kind and counts those running.
    /// </summary>
    public abstract class nqThreadFactoryBase
    {
        private int runningThreadsCount;

        public int RunningThreadsCount
        {
            get { return Volatile.Read(ref runningThreadsCount); }
        }

        public nqThread CreateThread(nqThreadBody aBody)
        {
            return new nqThread(aBody, this);
        }

        /// <summary>
        /// A thread whose aStop runs after its body, e.g. to continue on the window's thread.
        /// </summary>
        public nqThread CreateThread(nqThreadBody aBody, nqThreadStop aStop)
        {
            return new nqThread(aBody, this, aStop);
        }

        /// <summary>
        /// A thread that runs aBody with aThreadParams and hands its result to aStop.
        /// </summary>
        public nqThread CreateThread<T>(nqParametrizedThreadBodyWithResult<T> aBody, object aThreadParams, nqThreadStopWithResult<T> aStop)
        {
            T result = default(T);
            return new nqThread(id => result = aBody(id, aThreadParams), this, id => aStop(id, result));
        }

        internal void ThreadStarted() { Interlocked.Increment(ref runningThreadsCount); }

        internal void ThreadEnded() { Interlocked.Decrement(ref runningThreadsCount); }
    }

    /// <summary>
    /// One shared factory per kind of thread.
    /// </summary>
    public abstract class nqThreadFactory<TFactory> : nqThreadFactoryBase where TFactory : nqThreadFactory<TFactory>, new()
    {
        private static readonly TFactory instance = new TFactory();

        public static TFactory Instance
        {
            get { return instance; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using TubeLog;

[assembly: InternalsVisibleTo("Tests")]

namespace TubeBase
{
    /// <summary>
    /// One instance of a program at a time: each instance claims a mutex named after the program,
    /// and holds it until it ends.
    /// </summary>
    public static class nqSingleInstance
    {
        private static readonly List<Mutex> claims = new List<Mutex>();

        /// <summary>
        /// Ends this process when another instance of the program runs.
        /// </summary>
        public static void EnsureSingleInstance()
        {
            if (!ClaimInstance(InstanceName))
            {
                nqLog.LogWarning("{0} is already running. This instance stops.", InstanceName);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The program's name, that all its instances share.
        /// </summary>
        internal static string InstanceName
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(nqSingleInstance).Assembly).GetName().Name; }
        }

        /// <summary>
        /// Claims the name for this process: false when an instance holds it already.
        /// </summary>
        internal static bool ClaimInstance(string name)
        {
            bool createdNew;
            Mutex mutex = new Mutex(true, "TubeScan.SingleInstance." + name, out createdNew);
            if (createdNew)
            {
                lock (claims)
                    claims.Add(mutex);
            }
            else
            {
                mutex.Dispose();
            }
            return createdNew;
        }
    }
}

using System;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Ending the life of objects that hold resources.
    /// </summary>
    public static class Termination
    {
        /// <summary>
        /// Disposes the object, if there is one, and clears the reference, so that it is neither
        /// used nor disposed again.
        /// </summary>
        public static void SafeDispose<T>(ref T obj) where T : class, IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
    }
}

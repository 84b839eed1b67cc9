using System;

namespace TubeContracts.Pattern
{
    /// <summary>
    /// Derived classes put all cleanup in Dispose(bool): true means Dispose was called and managed
    /// objects may be touched, false means the finalizer runs and only unmanaged resources may be
    /// released.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        /// <summary>
        /// Set by derived classes so a second Dispose call does no work twice; this class never
        /// reads or writes it.
        /// </summary>
        protected bool disposed;


        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <list>
        /// <item><c>true</c> to release both managed and unmanaged resources.</item>
        /// <item><c>false</c> to release only unmanaged resources.</item>
        /// </list>
        /// </param>
        protected abstract void Dispose(bool disposing);


        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this <see cref="Disposable"/> instance.
        /// 
        /// </summary>
        /// <remarks>This method calls the abstract <see cref="Dispose(Boolean)"/> method, passing true as a parameter</remarks>
        public void Dispose()
        {
            // Calling this with parameter true results in the disposal of managed ressources
            Dispose(true);
            // Since this already happend with the Dispose call, there is no need to call the finalizer. 
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Releases unmanaged ressources and calls <b>Dispose(false)</b>
        /// </summary>
        /// <remarks>This method calls the abstract <see cref="Dispose(Boolean)"/> method, passing false as a parameter</remarks>
        ~Disposable()
        {
            // Called when derived object goes out of scope, results in a call to the abstract Dispose
            // method but it will only dispose unmanaged resources
            Dispose(false);
        }
    }
}

using System;
using System.IO;
using Microsoft.Win32.SafeHandles;


namespace TubeSystem.CameraLiveStream
{
	/// <summary>
	/// Owns a FileStream and exposes its raw OS handle for native WriteFile calls; the handle is
	/// ref-counted so it stays open until this object is disposed.
	/// </summary>
	internal class nqFileStreamWithPtr : IDisposable//<0.0.16.7> new class to wore simulation stream
	{
        private bool 						disposed = false;
		private readonly string 			streamFileName = null;
		private readonly bool 				isHandleValid;
		private readonly FileStream			outputStream; 
		private readonly SafeFileHandle		safeHileHandle; 
		public readonly IntPtr				fileHandle;
		
		public virtual void Dispose()
		{
			// Dispose of the managed and unmanaged resources
            Dispose(true);

            // Tell the garbage collector that the object doesn't require any
            // cleanup when collected since Dispose was called explicitly.
            GC.SuppressFinalize(this);		
		}
		void IDisposable.Dispose()
		{
			// Dispose of the managed and unmanaged resources
            Dispose();

            // Tell the garbage collector that the object doesn't require any
            // cleanup when collected since Dispose was called explicitly.
            GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The extra reference taken in the constructor is released here in both the disposing and
		/// finalizer paths, so the stream's own close can actually free the handle.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					// dispose here
					if (outputStream != null)
					{
						// It will actually dispose the SafeHandle.
						// Note, that the object cannot be resurrected after this.
						outputStream.Close();
					}
				}

				// If disposing equals false, the method has been called by the
				// runtime from inside the finalizer and you should not reference 
				// other objects. Only unmanaged resources can be disposed.
				if (this.isHandleValid)
				{
                    this.safeHileHandle.DangerousRelease();
					this.safeHileHandle.SetHandleAsInvalid();
				}
				
				//Release unmanaged resources. 
				this.disposed = true;
			}
		}

		~nqFileStreamWithPtr()
		{
			Dispose (false);
		}

		/// <summary>
		/// The file is always created or truncated; an empty or whitespace name throws before any
		/// file is touched.
		/// </summary>
		public nqFileStreamWithPtr(string aName)// because we are gonna use saveFileHandle
		{
			// self protection:
			if (string.IsNullOrWhiteSpace(aName)) { throw new ArgumentNullException( "aName" ); }

			streamFileName = aName;
			outputStream = new FileStream(streamFileName, FileMode.Create);
			safeHileHandle = outputStream.SafeFileHandle;// -- whole purpose of this class is to operate with this fileHandle
			
			// Check the safe file handle to ensure validity.
			this.isHandleValid = !this.safeHileHandle.IsInvalid;			

			if (!this.isHandleValid)
            {
                throw new InvalidOperationException(String.Format(String.Format("{0}: SafeFileHandle failed with invalid file handle.", "nqFileStreamWithPtr"), new object[0]));
			}
					
			// The raw pointer is only meaningful while the AddRef below holds, which lasts until
			// Dispose.
			this.fileHandle = outputStream.SafeFileHandle.DangerousGetHandle();
						
			// Ensure the safe handle is not released.
			outputStream.SafeFileHandle.DangerousAddRef(ref this.isHandleValid);
			// DangerousAddRef sets the flag back to true only on success, so this reuses
			// isHandleValid as its success output.
			if (!isHandleValid)
			{
                throw new InvalidOperationException(String.Format(String.Format("{0}: DangerousAddRef failed.", "nqFileStreamWithPtr"), new object[0]));
			}
		}
		
		public override string ToString()
		{
			return this.streamFileName;
		}
	}						
}

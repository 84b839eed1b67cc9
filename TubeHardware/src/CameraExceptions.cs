using System;

namespace TubeHardware
{
	/// <summary>
	/// A camera call failed; ReturnCode holds the driver's return code where there is one.
	/// </summary>
	public class CameraOperationException : Exception
	{
		public int ReturnCode { get; private set; }

		public CameraOperationException(string message) : base(message)
		{
			ReturnCode = -1;
		}

		public CameraOperationException(int returnCode, string message) : base(string.Format("{0} (camera return code {1})", message, returnCode))
		{
			ReturnCode = returnCode;
		}
	}

	/// <summary>
	/// A camera could not be opened.
	/// </summary>
	public class CameraInitializationException : CameraOperationException
	{
		public CameraInitializationException(int returnCode, string message) : base(returnCode, message)
		{
		}
	}
}

namespace TubeHardware
{
	/// <summary>
	/// Result of a transfer over the camera's serial port to the controller chip. Success is 0;
	/// the other codes name why a write or read did not complete.
	/// </summary>
	public enum CompletionCode : byte
	{
		Success = 0x00,
		Timeout = 0xC3,
		InvalidRequestDataLength = 0xC7,
		ResponseNotProvided = 0xCE,
		SerialPortOtherErrors = 0xA1,
		IpmiTimeOutHandShake = 0xA2,
		CommDevFailedToInit = 0xA3,
	}

	public static class CompletionCodeChecker
	{
		public static bool Failed(CompletionCode completionCode)
		{
			return completionCode != CompletionCode.Success;
		}
	}

	/// <summary>
	/// Error trace of the serial-port code: written to the program's log as errors.
	/// </summary>
	internal static class Tracer
	{
		public static void WriteError(string format, params object[] args)
		{
			TubeLog.nqLog.LogError(format, args);
		}

		public static void WriteError(int code, string where, System.Exception exception)
		{
			TubeLog.nqLog.LogException(exception, string.Format("{0} (code {1})", where, code));
		}
	}
}

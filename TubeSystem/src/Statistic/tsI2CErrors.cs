namespace TubeSystem
{
	/// <summary>
	/// Counts the outcome of serial-bus transfers of one camera, reads and writes apart.
	/// </summary>
	public class tsI2CErrors
	{
		public readonly tsI2CErrorCounter Read = new tsI2CErrorCounter();
		public readonly tsI2CErrorCounter Write = new tsI2CErrorCounter();

		/// <summary>
		/// Failed transfers, reads and writes.
		/// </summary>
		public long Errors
		{
			get { return Read.Errors + Write.Errors; }
		}
	}

	public class tsI2CErrorCounter
	{
		/// <summary>The controller's status byte for a transfer done without error.</summary>
		public const int I2C_OK = 0xF0;

		public long Transfers;
		public long Errors;

		/// <summary>
		/// Counts one transfer by its return code: 0 (driver success) and I2C_OK (controller
		/// success) are fine, any other code is an error.
		/// </summary>
		public void ParseReturnCode(int returnCode)
		{
			System.Threading.Interlocked.Increment(ref Transfers);
			if (returnCode != 0 && returnCode != I2C_OK)
			{
				System.Threading.Interlocked.Increment(ref Errors);
			}
		}
	}
}

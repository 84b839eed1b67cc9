using System;
using System.Runtime.InteropServices;

namespace TubeHardware
{
	/// <summary>
	/// Win32 communication calls used to release a serial port handle cleanly.
	/// </summary>
	internal static class nqSerialPortFixer
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CancelIo(IntPtr hFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool PurgeComm(IntPtr hFile, uint dwFlags);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ClearCommError(IntPtr hFile, IntPtr lpErrors, IntPtr lpStat);
	}
}

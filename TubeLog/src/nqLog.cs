using System;
using System.Diagnostics;
using System.Threading;

namespace TubeLog
{
	/// <summary>
	/// The program's log (missing TubeLog library, written from its callers). Every entry is one
	/// line with local time, managed thread id, level and the text, where the text is formatted with
	/// its arguments like string.Format. The lines go to System.Diagnostics.Trace, so the host
	/// decides through its trace listeners where they are kept.
	/// </summary>
	public static class nqLog
	{
		private static readonly object writeLock = new object();

		public static void LogInfo(string logMessage, params object[] args)
		{
			Write("INFO", logMessage, args);
		}

		public static void LogWarning(string logMessage, params object[] args)
		{
			Write("WARNING", logMessage, args);
		}

		public static void LogError(string logMessage, params object[] args)
		{
			Write("ERROR", logMessage, args);
		}

		public static void LogTraceInfo(string logMessage, params object[] args)
		{
			Write("TRACE INFO", logMessage, args);
		}

		public static void LogTraceWarning(string logMessage, params object[] args)
		{
			Write("TRACE WARNING", logMessage, args);
		}

		/// <summary>
		/// Logs the exception with its stack trace, after the optional message naming where it was
		/// caught.
		/// </summary>
		public static void LogException(Exception exception, string message = null)
		{
			Write("EXCEPTION", message == null ? "{0}" : message + ": {0}", new object[] { exception });
		}

		private static void Write(string level, string logMessage, object[] args)
		{
			// Text without arguments is taken as it is, so braces in it need no escaping.
			string text = (args == null || args.Length == 0) ? logMessage : string.Format(logMessage, args);
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, text);
			lock (writeLock)
			{
				Trace.WriteLine(line);
			}
		}
	}
}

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

		/// <summary>
		/// The trace switches: trace entries of a kind are written only while its switch is on.
		/// They slow the system down and serve debugging only; the program copies them from its
		/// settings, and ParseCommandLineArguments turns them on by name.
		/// </summary>
		public static bool LogTraceWarnings;
		public static bool LogTraceInfos;
		public static bool LogTraceDebugs;
		public static bool LogTraceTimings;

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

		/// <summary>
		/// Logs the error only when aLog is true, so a caller reports a lasting condition once.
		/// </summary>
		public static void LogError(bool aLog, string logMessage, params object[] args)
		{
			if (aLog)
				Write("ERROR", logMessage, args);
		}

		public static void LogTraceInfo(string logMessage, params object[] args)
		{
			if (LogTraceInfos)
				Write("TRACE INFO", logMessage, args);
		}

		public static void LogTraceWarning(string logMessage, params object[] args)
		{
			if (LogTraceWarnings)
				Write("TRACE WARNING", logMessage, args);
		}

		/// <summary>
		/// The arguments /LogTraceWarnings, /LogTraceInfos, /LogTraceDebugs and /LogTraceTimings
		/// (any case) turn that trace switch on; other arguments are left to the program.
		/// </summary>
		public static void ParseCommandLineArguments(string[] args)
		{
			foreach (string arg in args)
			{
				switch (arg.ToLowerInvariant())
				{
					case "/logtracewarnings": LogTraceWarnings = true; break;
					case "/logtraceinfos": LogTraceInfos = true; break;
					case "/logtracedebugs": LogTraceDebugs = true; break;
					case "/logtracetimings": LogTraceTimings = true; break;
				}
			}
		}

		/// <summary>
		/// Logs the exception with its stack trace, after the optional message naming where it was
		/// caught.
		/// </summary>
		public static void LogException(Exception exception, string message = null)
		{
			Write("EXCEPTION", message == null ? "{0}" : message + ": {0}", new object[] { exception });
		}

		/// <summary>
		/// Logs the exception of a worker thread with the message telling what it was doing and
		/// the thread's sequence id.
		/// </summary>
		public static void LogExceptionWithCustomMessageWithID(Exception exception, string message, int threadID)
		{
			Write("EXCEPTION", "{0} (thread sequence ID {1}): {2}", new object[] { message, threadID, exception });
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

using System;

namespace TubeLog
{
	/// <summary>
	/// Reports an exception that ended a worker thread: logged, then shown to the user with the
	/// thread's name and sequence id.
	/// </summary>
	public static class nqExceptionHandler
	{
		public static void HandleExceptionWithID(string threadName, Exception exception, int threadID)
		{
			string where = string.Format("Thread '{0}' with sequence ID {1}", threadName, threadID);
			nqLog.LogException(exception, where);
			nqExceptionBox.Show(where + " stopped by an error:\r\n" + exception.Message, nqExceptionBox.nqMessageBoxButtons.OK);
		}

		/// <summary>
		/// As HandleExceptionWithID, for a thread without a sequence id.
		/// </summary>
		public static void HandleException(string threadName, Exception exception)
		{
			string where = string.Format("Thread '{0}'", threadName);
			nqLog.LogException(exception, where);
			nqExceptionBox.Show(where + " stopped by an error:\r\n" + exception.Message, nqExceptionBox.nqMessageBoxButtons.OK);
		}

		/// <summary>
		/// As HandleExceptionWithID, with the message telling what the thread was doing; the
		/// caller has logged the exception already.
		/// </summary>
		public static void HandleMessageWithExceptionWithID(string threadName, string message, Exception exception, int threadID)
		{
			nqExceptionBox.Show(string.Format("Thread '{0}' with sequence ID {1} stopped by an error:\r\n{2}\r\n{3}", threadName, threadID, message, exception.Message), nqExceptionBox.nqMessageBoxButtons.OK);
		}
	}
}

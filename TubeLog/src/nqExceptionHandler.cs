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
	}
}

using System.Windows.Forms;

namespace TubeLog
{
	/// <summary>
	/// Shows a message to the user in a modal box and records it in the log.
	/// </summary>
	public static class nqShowMessage
	{
		public static void Show(string message)
		{
			nqLog.LogInfo("Message shown to the user: {0}", message);
			MessageBox.Show(message, Application.ProductName);
		}
	}
}

using System.Windows.Forms;

namespace TubeLog
{
	/// <summary>
	/// Shows a message to the user in a modal box and records it in the log.
	/// </summary>
	public static class nqShowMessage
	{
		/// <summary>Shows the message window modal where the program set it (its window manager).</summary>
		public static System.Func<Form, DialogResult> ShowModalHandler;

		public static void Show(string message)
		{
			nqLog.LogInfo("Message shown to the user: {0}", message);
			nqMessageForm.Show(ShowModalHandler, message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.None);
		}
	}
}

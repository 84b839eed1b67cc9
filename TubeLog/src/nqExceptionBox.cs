using System.Windows.Forms;

namespace TubeLog
{
	/// <summary>
	/// Modal box for error reports; the text is logged as an error before it is shown.
	/// </summary>
	public static class nqExceptionBox
	{
		public enum nqMessageBoxButtons
		{
			OK = MessageBoxButtons.OK,
		}

		/// <summary>Shows the box modal where the program set it (its window manager).</summary>
		public static System.Func<Form, DialogResult> ShowModalHandler;

		public static DialogResult Show(string message, nqMessageBoxButtons buttons)
		{
			nqLog.LogError(message);
			return nqMessageForm.Show(ShowModalHandler, message, Application.ProductName, (MessageBoxButtons)buttons, MessageBoxIcon.Error);
		}
	}
}

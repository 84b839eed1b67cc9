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

		public static DialogResult Show(string message, nqMessageBoxButtons buttons)
		{
			nqLog.LogError(message);
			return MessageBox.Show(message, Application.ProductName, (MessageBoxButtons)buttons, MessageBoxIcon.Error);
		}
	}
}

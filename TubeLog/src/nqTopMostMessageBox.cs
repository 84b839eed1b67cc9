using System.Threading;
using System.Windows.Forms;

namespace TubeLog
{
	/// <summary>
	/// Message windows that stay on top of all others.
	/// </summary>
	public static class nqTopMostMessageBox
	{
		/// <summary>
		/// Shows a top-most window with the text on a thread of its own and returns at once, so the
		/// caller can go on working while it is shown. The caller closes it through the returned
		/// form (it belongs to that thread, so Invoke when InvokeRequired).
		/// </summary>
		public static Form ShowAsync(string text, string caption)
		{
			Form form = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread thread = new Thread(() =>
			{
				form = nqMessageForm.Create(text, caption);
				form.TopMost = true;
				form.Shown += (sender, e) => shown.Set();
				Application.Run(form);
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			shown.WaitOne();
			return form;
		}

		/// <summary>
		/// Shows the text modal in a window on top of all others and returns the button chosen.
		/// </summary>
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
		{
			nqLog.LogInfo("Message shown to the user: {0}", text);
			using (Form form = nqMessageForm.Create(text, caption, nqMessageForm.Answers(buttons)))
			{
				form.TopMost = true;
				return form.ShowDialog();
			}
		}
	}
}

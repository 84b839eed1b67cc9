using System.Drawing;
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
				form = new Form
				{
					Text = caption,
					TopMost = true,
					ControlBox = false,
					FormBorderStyle = FormBorderStyle.FixedDialog,
					StartPosition = FormStartPosition.CenterScreen,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
				};
				form.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(20), MaximumSize = new Size(500, 0) });
				form.Shown += (sender, e) => shown.Set();
				Application.Run(form);
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			shown.WaitOne();
			return form;
		}
	}
}

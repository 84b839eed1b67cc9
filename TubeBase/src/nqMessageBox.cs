using System.Windows.Forms;
using TubeLog;

namespace TubeBase
{
    /// <summary>
    /// Modal message box of the program; the text is logged before it is shown.
    /// </summary>
    public static class nqMessageBox
    {
        public enum nqMessageBoxButtons
        {
            OK = MessageBoxButtons.OK,
            Ok = OK,
            YesNo = MessageBoxButtons.YesNo,
        }

        public static DialogResult Show(string aText, nqMessageBoxButtons aButtons = nqMessageBoxButtons.OK)
        {
            nqLog.LogInfo("Message shown to the user: {0}", aText);
            return MessageBox.Show(aText, Application.ProductName, (MessageBoxButtons)aButtons);
        }
    }
}

using System.Windows.Forms;

namespace TubeBase
{
    /// <summary>
    /// Shows the program's modal windows and dialogs: the other windows are told before (so the
    /// main window can make room) and after, with the name of the window that closed.
    /// </summary>
    public class nqWindowManager
    {
        public static readonly nqWindowManager Instance = new nqWindowManager();

        private nqWindowManager()
        {
        }

        public DialogResult ShowModal(Form aForm)
        {
            GD.SystemProvider.RaiseBeforeDialogShownEvent();
            try
            {
                return aForm.ShowDialog();
            }
            finally
            {
                GD.SystemProvider.RaiseAfterDialogClosedEventEvent(aForm.Name);
            }
        }

        public DialogResult ShowModal(CommonDialog aDialog)
        {
            GD.SystemProvider.RaiseBeforeDialogShownEvent();
            try
            {
                return aDialog.ShowDialog();
            }
            finally
            {
                GD.SystemProvider.RaiseAfterDialogClosedEventEvent(aDialog.GetType().Name);
            }
        }
    }
}

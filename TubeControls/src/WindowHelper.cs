using System;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// Shows modal windows and common dialogs through the handlers the program sets (its window
    /// manager), or by themselves where none is set.
    /// </summary>
    public static class WindowHelper
    {
        public static Func<Form, DialogResult> ShowModalFormHandler;
        public static Func<CommonDialog, DialogResult> ShowModalCommonDialogHandler;

        public static DialogResult ShowModal(Form aForm)
        {
            return ShowModalFormHandler != null ? ShowModalFormHandler(aForm) : aForm.ShowDialog();
        }

        public static DialogResult ShowModal(CommonDialog aDialog)
        {
            return ShowModalCommonDialogHandler != null ? ShowModalCommonDialogHandler(aDialog) : aDialog.ShowDialog();
        }
    }
}

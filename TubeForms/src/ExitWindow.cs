using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Asks how to leave the program: with the system shut down, or back to the operating
    /// system. The choice goes to GD.Production.GotoOSOnExit before EventExitProgram is raised;
    /// Cancel (or closing the window) only hides it, so it can be shown again.
    /// </summary>
    public class ExitWindow : Form
    {
        public event Action EventExitProgram;

        public ExitWindow()
        {
            Text = "Exit";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(240, 190);
            AddButton("Shut down system", 0, () => Exit(false));
            AddButton("Exit to operating system", 1, () => Exit(true));
            AddButton("Cancel", 2, Hide);
            FormHelper.HideWhenClosed(this);
        }

        private void AddButton(string aText, int aRow, Action aAction)
        {
            var button = new Button { Text = aText, Bounds = new Rectangle(20, 15 + aRow * 60, 200, 45) };
            button.Click += (sender, e) => aAction();
            Controls.Add(button);
        }

        private void Exit(bool aGotoOS)
        {
            Hide();
            GD.Production.GotoOSOnExit = aGotoOS;
            EventExitProgram?.Invoke();
        }
    }
}

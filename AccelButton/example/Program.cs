using System;
using System.Windows.Forms;
using AccelButton;

namespace AccelButtonExample
{
  /// <summary>
  /// Example of the NQButton: hold it down and the value counts up faster and faster.
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main()
    {
      int value = 0;
      var label = new Label { Text = "0", Left = 10, Top = 50, AutoSize = true };
      var button = new NQButton { Text = "Hold me", Left = 10, Top = 10, InitialDelay = 500, StepDelay = 100, StartingInc = 1, FinalInc = 20 };
      button.Click += (s, e) => label.Text = (value += button.CurrentInc).ToString();
      var form = new Form { Text = "AccelButton example", Width = 240, Height = 130 };
      form.Controls.Add(button);
      form.Controls.Add(label);
      Application.Run(form);
    }
  }
}

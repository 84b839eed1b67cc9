using System;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// The handler the program sets to show this library's modal windows.
    /// </summary>
    public static class HelperMethods
    {
        public static Func<Form, DialogResult> ShowModalHandler;
    }
}

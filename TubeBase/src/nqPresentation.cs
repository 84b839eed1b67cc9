using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TubeBase
{
    /// <summary>
    /// Where the program's windows go: the main window fills the primary monitor, the image
    /// windows go to the second monitor where there is one, minimised windows line up as 64
    /// pixel high icons along the bottom of the primary monitor.
    /// </summary>
    public static class nqPresentation
    {
        /// <summary>Left of the lane button panel in the main window, where the lane positions start.</summary>
        public const int LaneButtonLeftOffset = 10;

        public static Rectangle PrimaryMonitorRectangle
        {
            get { return Screen.PrimaryScreen.Bounds; }
        }

        public static bool PrimaryMonitorIsLandscape
        {
            get { return PrimaryMonitorRectangle.Width >= PrimaryMonitorRectangle.Height; }
        }

        public static bool SecondMonitorAvailable
        {
            get { return Screen.AllScreens.Length > 1; }
        }

        /// <summary>The first monitor other than the primary one; the primary one when there is no other.</summary>
        public static Rectangle SecondaryMonitorRectangle
        {
            get { return (Screen.AllScreens.FirstOrDefault(s => !s.Primary) ?? Screen.PrimaryScreen).Bounds; }
        }

        public static int MinimizedWindowIconTop
        {
            get { return Screen.PrimaryScreen.WorkingArea.Bottom - 64; }
        }
    }
}

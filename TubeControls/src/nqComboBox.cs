using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// A combo box whose drop-down list can grow wider than the box to show its longest item,
    /// and be kept within the window it is on.
    /// </summary>
    public class nqComboBox : ComboBox
    {
        public bool ExpandWidthOnDropDown { get; set; }

        public bool LimitDropDownWidthToParentWindowWidth { get; set; }

        protected override void OnDropDown(EventArgs e)
        {
            if (ExpandWidthOnDropDown)
            {
                int width = Width;
                foreach (object item in Items)
                    width = Math.Max(width, TextRenderer.MeasureText(GetItemText(item), Font).Width + SystemInformation.VerticalScrollBarWidth);
                Form window = FindForm();
                if (LimitDropDownWidthToParentWindowWidth && window != null)
                    width = Math.Min(width, window.ClientSize.Width - window.PointToClient(PointToScreen(Point.Empty)).X);
                DropDownWidth = Math.Max(1, width);
            }
            base.OnDropDown(e);
        }
    }
}

using System;
using System.Windows.Forms;

namespace TubeControls
{
    public static class VisualHelper
    {
        /// <summary>
        /// Selects an item without running the handler of the selection, as a user's choice
        /// would.
        /// </summary>
        public static void SetIndexProgrammatically(ComboBox aComboBox, EventHandler aSelectedIndexChangedHandler, int aIndex)
        {
            aComboBox.SelectedIndexChanged -= aSelectedIndexChangedHandler;
            try
            {
                aComboBox.SelectedIndex = aIndex;
            }
            finally
            {
                aComboBox.SelectedIndexChanged += aSelectedIndexChangedHandler;
            }
        }
    }
}

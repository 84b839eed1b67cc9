/*
 * Edits the cylinder collection in GD.SystemSettings directly. The list box holds the cylinder
 * objects themselves, in the collection's sorted order. Each add, length change or delete rebuilds
 * the list from the collection and reselects the affected cylinder. The two keyboards supply the
 * name and the length.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// The machine's cylinders, edited in place: added (name and length typed on the keyboards),
    /// given another length, or deleted. OK answers with the cylinder picked (SelectedCylinder,
    /// none when none is); the caller saves the cylinders, or reads them back after Cancel.
    /// </summary>
    public class nqSelectCylinderWindow : Form
    {
        private readonly ListBox listBox = new ListBox { Dock = DockStyle.Fill };

        public nqSelectCylinderWindow()
        {
            Text = "Cylinders";
            ClientSize = new Size(360, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Each item is drawn as its name and RealLength_mm to three decimals, e.g. "C1
            // (600.000 mm)". Edits set UserEnteredLength_mm, so the figure shown comes from the
            // other property.
            listBox.Format += (sender, e) =>
            {
                var cylinder = (nqCylinderSetting)e.ListItem;
                e.Value = string.Format(CultureInfo.CurrentCulture, "{0}  ({1:0.000} mm)", cylinder.Name, cylinder.RealLength_mm);
            };
            Controls.Add(listBox);
            FlowLayoutPanel buttons = FormHelper.AddButtonRow(this);
            FormHelper.AddButton(buttons, "Add", AddCylinder);
            FormHelper.AddButton(buttons, "Length", ChangeLength);
            FormHelper.AddButton(buttons, "Delete", DeleteCylinder);
            FormHelper.AddButton(buttons, "OK", () => DialogResult = DialogResult.OK);
            FormHelper.AddButton(buttons, "Cancel", () => DialogResult = DialogResult.Cancel);
            // The cylinder of the current settings is preselected, so OK without a choice answers
            // with it.
            RefreshList(GD.Settings.CurrentCylinderSetting);
        }

        public nqCylinderSetting SelectedCylinder
        {
            get { return (nqCylinderSetting)listBox.SelectedItem; }
        }

        private void RefreshList(nqCylinderSetting aSelected)
        {
            listBox.Items.Clear();
            listBox.Items.AddRange(GD.SystemSettings.CylinderSettings.ToSortedList().ToArray());
            // Items are new each time from the sorted list, and the same object is reselected;
            // null leaves nothing selected.
            listBox.SelectedItem = aSelected;
        }

        private void AddCylinder()
        {
            string name = nqTextKeyboard.GetStringFromTextKeyboard(null, "Cylinder name");
            // An empty name, or one already used by a cylinder, ends the add silently before any
            // length is asked.
            if (string.IsNullOrWhiteSpace(name) || GD.SystemSettings.CylinderSettings.ElementFromName(name) != null)
                return;
            double? length_mm = nqNumKeyboard.GetDoubleFromNumericalKeyboard("");
            // The numeric keyboard allows negative numbers and fractions, so zero and negative
            // lengths are rejected here; null means the keyboard was cancelled.
            if (length_mm == null || length_mm <= 0)
                return;
            var cylinder = new nqCylinderSetting { Name = name, UserEnteredLength_mm = length_mm.Value };
            GD.SystemSettings.CylinderSettings.Add(cylinder);
            RefreshList(cylinder);
        }

        private void ChangeLength()
        {
            nqCylinderSetting cylinder = SelectedCylinder;
            if (cylinder == null)
                return;
            // The current length is written in the invariant culture because the keyboard parses
            // what it accepts in that culture.
            double? length_mm = nqNumKeyboard.GetDoubleFromNumericalKeyboard(cylinder.UserEnteredLength_mm.ToString(CultureInfo.InvariantCulture));
            if (length_mm == null || length_mm <= 0)
                return;
            cylinder.UserEnteredLength_mm = length_mm.Value;
            RefreshList(cylinder);
        }

        private void DeleteCylinder()
        {
            if (SelectedCylinder == null)
                return;
            // The cylinder leaves the shared collection at once; Cancel does not restore it.
            GD.SystemSettings.CylinderSettings.Remove(SelectedCylinder);
            RefreshList(null);
        }
    }
}

/*
 * Lists a camera's error counters, and its I2C bus's when given, as name and value rows. The list
 * is rebuilt in the constructor and then once a second from when the window is shown until it is
 * closed. Counters are found by reflection, so each public long field of the objects passed in
 * becomes a row with no further code.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TubeSystem;
using TubeSystem.Statistic;

namespace TubeForms
{
    /// <summary>
    /// The error counters of a camera (or of the stripe cameras) and of its I2C bus, by kind,
    /// kept up to date while the window is open.
    /// </summary>
    public class nqCameraErrorsForm : Form
    {
        private readonly tsCameraErrorCounters cameraErrors;
        private readonly tsI2CErrors i2cErrors;
        private readonly ListView listView = new ListView { View = View.Details, Dock = DockStyle.Fill };

        public nqCameraErrorsForm(tsCameraErrorCounters aCameraErrors, tsI2CErrors aI2CErrors)
        {
            cameraErrors = aCameraErrors;
            i2cErrors = aI2CErrors;
            Text = "Camera errors";
            ClientSize = new Size(420, 520);
            StartPosition = FormStartPosition.CenterScreen;
            listView.Columns.Add("Counter", 300);
            listView.Columns.Add("Value", 90);
            Controls.Add(listView);
            // The timer starts only on Shown and is disposed on FormClosed, so the direct call
            // below fills the list before the first tick.
            FormHelper.RunWhileShown(this, 1000, RefreshCounters);
            RefreshCounters();
        }

        private void RefreshCounters()
        {
            listView.BeginUpdate();
            listView.Items.Clear();
            AddCounters("", cameraErrors);
            AddCounters("Capture status ", cameraErrors.IS_CAP_STATUS_Errors);
            Add("Other errors", cameraErrors.OtherErrors);
            // With no I2C error object, the read and write rows are left out.
            if (i2cErrors != null)
            {
                AddCounters("I2C read ", i2cErrors.Read);
                AddCounters("I2C write ", i2cErrors.Write);
            }
            listView.EndUpdate();
        }

        /// <summary>
        /// One row for each counter (long field) of the object.
        /// </summary>
        private void AddCounters(string aPrefix, object aCounters)
        {
            // Only public instance fields of type long become rows, each named by the prefix plus
            // the field name; properties and fields of other types are skipped.
            foreach (FieldInfo field in aCounters.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.FieldType == typeof(long))
                    Add(aPrefix + field.Name, (long)field.GetValue(aCounters));
        }

        private void Add(string aName, long aValue)
        {
            // A nonzero count is drawn in red, and zero in black.
            listView.Items.Add(new ListViewItem(new[] { aName, aValue.ToString() }) { ForeColor = aValue != 0 ? Color.Red : Color.Black });
        }
    }
}
